using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AX.ST.Semantic;
using AX.ST.Semantic.Tree;
using AX.ST.Syntax;
using AX.ST.Syntax.Parser;
using AX.ST.Syntax.Tree;
using AX.Text;

namespace AxUnit.Analyzer
{
	internal class Parser
	{
		/// <summary>
		/// Parses the given sources.
		/// </summary>
		/// <exception cref="ArgumentNullException">Raised when <paramref name="stCode"/> is null.</exception>
		/// <param name="stCode">The sources to parse</param>
		/// <param name="diagSinkFn"></param>
		/// <returns></returns>
		public static ISemanticTree Parse(IList<StringText> stCode, DiagnosticSinkFn diagSinkFn)
		{
		    if (stCode == null)
		    {
		        throw new ArgumentNullException(nameof(stCode));
		    }

			return ParseInternal(stCode, diagSinkFn);
		}

		/// <summary>
		/// Parses the given sources.
		/// </summary>
		/// <param name="stCode"></param>
		/// <param name="diagSinkFn">Will be called with any detected diagnostics OR errors when the objects are
		///     read. Not thread safe!.</param>
		/// <returns></returns>
		private static ISemanticTree ParseInternal(IList<StringText> stCode, DiagnosticSinkFn diagSinkFn)
		{
			// Syntax diagnostics go to the sink here, on the calling thread, after the parallel
			// parse has finished.
			var syntaxTrees = GenerateSyntaxTrees(stCode).ToArray();
			foreach (var tree in syntaxTrees)
			{
				if (tree.HasDiagnostics)
				{
					foreach(var diag in tree.GetDiagnostics())
					{
						diagSinkFn(diag);
					}
				}
			}

			// Trees with syntax diagnostics are dropped from compilation rather than failing the
			// parse. Result blocks until compilation ends.
			var semanticCompilationResult = Compilation.Create(
					syntaxTrees.Where(st => !st.HasDiagnostics)).Result;

			// Any compilation diagnostic makes the method return null, so callers must handle
			// null. Syntax diagnostics alone do not cause this.
			bool hasDiagnostics = false;
			foreach (var diag in semanticCompilationResult.GetDiagnostics())
			{
				diagSinkFn(diag);
				hasDiagnostics = true;
			}

			var semanticTree = hasDiagnostics ? null : semanticCompilationResult.GetSemanticTree();
			return semanticTree;
		}

		private static IEnumerable<ISyntaxTree> GenerateSyntaxTrees(IList<StringText> sourceText)
		{
			// Each iteration writes only its own slot, so no lock is needed, and the output order
			// matches the input order.
			var syntaxTrees = new ISyntaxTree[sourceText.Count];
			Parallel.For(0, syntaxTrees.Length, i =>
			{
			    syntaxTrees[i] = STParser.ParseTextAsync(sourceText[i]).Result;
			});
			return syntaxTrees;
		}
	}
}
