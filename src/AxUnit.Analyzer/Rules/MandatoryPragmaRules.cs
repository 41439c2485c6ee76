using System.Linq;
using System.Collections.Generic;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;
using AX.ST.Semantic.Model.Declarations.Types;
using AX.ST.Semantic.Pragmas;
using AX.ST.Semantic.Tree;

namespace AxUnit.Analyzer.Rules
{
	/// <summary>
	/// This allows to enforce the call of test methods with mandatory parameters
	/// </summary>
	internal class MandatoryPragmaRules : IAnalyzerRuleFactory
	{
		/// <summary>
		/// Returns a new factory on each access.
		/// </summary>
		public static IAnalyzerRuleFactory Instance => new MandatoryPragmaRules();

		public IAnalyzerRule Create(ISemanticTree tree, ReportDiagnostic diagnosticSink, IAxUnitAnalyzerResult result) => new Verifier(tree, diagnosticSink);

		private delegate void Trait(ISemanticParameterAssignment parameter, IVariableDeclaration parameterSymbol, ISemanticCallExpression callExpression);

		private class Verifier : IAnalyzerRule
		{
			readonly ISemanticTree SemanticTree;
			ReportDiagnostic m_DiagnosticSink;

			readonly IDictionary<CaseInsensitiveString, Trait> ParameterTraits = new Dictionary<CaseInsensitiveString, Trait>();

			public Verifier(ISemanticTree tree, ReportDiagnostic diagnosticSink)
			{
				SemanticTree = tree;
				m_DiagnosticSink = diagnosticSink;

				ParameterTraits["mandatory"] = MandatoryTrait;
			}

			public void Verify()
			{
				// Each declaration is flattened to all of its descendant nodes, and only call
				// expressions are kept.
				var callExpressions = SemanticTree.Functions.Cast<ISemanticNode>()
				                            .Concat(SemanticTree.FunctionBlocks)
				                            .Concat(SemanticTree.Classes)
				                            .SelectMany(ExtractSemanticCallExpressions)
				                            .ToArray();

				foreach (var callExpression in callExpressions)
				{
					// Calls whose callee type is not a callable type carry no parameter
					// declarations to check and are skipped.
					if (!(callExpression.Callee.Type is ICallableTypeDeclaration callableType))
						continue;

					foreach ( var parameterDecl in callableType.Parameters)
					{
						var parameterTraits = parameterDecl.Pragmas.Select(pragma => GetTrait(pragma.Content));
						// Get the parameter from the parameter list of the call expression
						var parameter = callExpression.ParameterList.FirstOrDefault(p => p.Parameter.Equals(parameterDecl.Symbol));
						// A parameter not supplied in the call arrives here as null. Each trait
						// decides what that means.
						foreach ( var trait in parameterTraits )
						{
							trait(parameter, parameterDecl, callExpression);
						}
					}
				}
			}

			private Trait GetTrait(string content)
			{
				if ( ParameterTraits.TryGetValue(content, out var trait))
					return trait;
				else
					return DoNothing;
			}

			private static void DoNothing(ISemanticParameterAssignment parameter, IVariableDeclaration parameterSymbol, ISemanticCallExpression callExpression)
			{
				// this is the default trait. Needed to avoid too many null traps.
			}
			/// <summary>
			/// Reports at the call's location, with severity Error and id "AxUnit.Mandatory", only
			/// when the call has no assignment for the parameter.
			/// </summary>
			private void MandatoryTrait(ISemanticParameterAssignment parameter, IVariableDeclaration parameterSymbol, ISemanticCallExpression callExpression)
			{
				if (parameter == null)
					m_DiagnosticSink(callExpression.Location, $"Parameter {parameterSymbol.Symbol.Name} is mandatory", AX.Text.Diagnostics.DiagnosticSeverity.Error, "AxUnit.Mandatory");
			}

			private static IEnumerable<ISemanticCallExpression> ExtractSemanticCallExpressions(ISemanticNode functionDeclaration)
			{
				return functionDeclaration.Flatten().OfType<ISemanticCallExpression>();
			}
		}
	}
}
