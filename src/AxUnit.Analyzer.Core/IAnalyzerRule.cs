/*
 * Rules are created by a factory from a semantic tree, a diagnostic reporter and a shared result,
 * then run via Verify.
 */
using AX.ST.Semantic.Tree;
using AX.Text.Diagnostics;

namespace AxUnit.Analyzer
{
    internal interface IAnalyzerRule
    {
        void Verify();
    }

    internal delegate void DiagnosticSinkFn(Diagnostic diagnostic);

    internal interface IAnalyzerRuleFactory
    {
        IAnalyzerRule Create(
            ISemanticTree tree,
            ReportDiagnostic diagnosticSink,
            IAxUnitAnalyzerResult result);
    }
}
