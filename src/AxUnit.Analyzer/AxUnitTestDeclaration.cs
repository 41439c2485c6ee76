using System.Collections.Generic;
using System.Linq;

namespace AxUnit.Analyzer
{
	public class AxUnitTestDeclaration
	{
		public string TestMethodName { get; }
		public List<AxUnitPragma> Pragmas { get; }

		public string FileName { get; }
		public int Line { get; }

		public AxUnitTestDeclaration(string testMethodName, string fileName, int line)
		{
			TestMethodName = testMethodName;
			Pragmas = new List<AxUnitPragma>();
			FileName = fileName;
			Line = line;
		}

		public override bool Equals(object obj)
		{
			if (obj is AxUnitTestDeclaration other)
			{
				if (!other.TestMethodName.Equals(TestMethodName))
				{
					return false;
				}
				return other.Pragmas.SequenceEqual(Pragmas);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Combines name, file name and line with the multiplier 397. unchecked lets the
			// multiplication wrap rather than overflow-check.
			unchecked
			{
				var hashCode = (TestMethodName != null ? TestMethodName.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (FileName != null ? FileName.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ Line;
				return hashCode;
			}
		}
	}

	class EnumerableComparable<TPayload> where TPayload : class
	{
		readonly IEnumerable<object> Elements;
		readonly System.Lazy<int> HashCode;
		public TPayload Payload { get; }
		public EnumerableComparable(System.Collections.Generic.IEnumerable<object> elements, TPayload payload = null)
		{
			Payload = payload;
			Elements = elements;
			// Computed once, on first use: seed 23 plus the sum of the element hashes, so the
			// order of elements does not matter here.
			HashCode = new System.Lazy<int>(() => elements.Aggregate(23, (s, n) => s + n.GetHashCode()));
		}

		public override bool Equals(object obj)
		{
			if (!(obj is EnumerableComparable<TPayload> other))
				return false;

			// Counts are compared first because Zip stops at the shorter sequence. Without this
			// check, [1,2] would equal [1,2,3].
			if (other.Elements.Count() != Elements.Count())
				return false;

			return Enumerable.Zip(other.Elements, Elements, (a, b) => a.Equals(b))
			.All(a => a);
		}

		public override int GetHashCode()
		{
			return HashCode.Value;
		}
	}

	/// <summary>
	/// Non-generic shorthand whose payload is a plain object.
	/// </summary>
	class EnumerableComparable : EnumerableComparable<object>
	{
		public EnumerableComparable(IEnumerable<object> elements, object payload = null) : base(elements, payload)
		{

		}
	}
}
