using System;
using System.Collections.Generic;
using System.Linq;

namespace AxUnit.Analyzer
{
	public class AxUnitPragma
	{
		public string PragmaText { get; }
		public IReadOnlyList<AxUnitParameterDeclaration> Parameters { get; }
		public AxUnitPragma(IEnumerable<AxUnitParameterDeclaration> parameters = null)
		{
			Parameters = parameters?.ToArray() ?? Array.Empty<AxUnitParameterDeclaration>();
			// For parameters a=1 and b=2 this yields "a:=1,b:=2"; with no parameters it is empty.
			PragmaText = string.Join(",", Parameters.Select(p => p.Name + ":=" + p.ValueText));
		}

		public override bool Equals(object obj)
		{
			if (obj is AxUnitPragma other)
			{
				return Parameters.SequenceEqual(other.Parameters);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Sums the parameter hashes, so the order of the parameters does not affect the hash.
			return Parameters.Aggregate(0, (r, n) => r + n.GetHashCode());
		}
	}
}
