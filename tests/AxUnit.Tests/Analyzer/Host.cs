/*
 * Joins parsing, compilation and AxUnitAnalyzer for the analyzer tests. Analyze names each source
 * test<i>.st, compiles them together and collects the compilation's diagnostics; the analyzer then
 * appends its own to the same list, so its diagnostics follow the compiler's. The extensions read
 * a typed value from the result, render diagnostics as severity and code, and give a diagnostic's
 * 1-based line.
 */
using System.Collections.Generic;
using System.Linq;
using AX.ST.Semantic;
using AX.ST.Syntax.Parser;
using AX.Text;
using AX.Text.Diagnostics;
using AxUnit.Analyzer;

namespace AxUnit.Tests.Analyzer
{
    // Joins parser, compilation and analyzer as the compiler hosting AxUnitAnalyzer does.
    internal static class Host
    {
        public const string MockLibrary = @"
NAMESPACE AxUnit.Mocking
    FUNCTION Mock
        VAR_INPUT {mandatory} mockeeFn : STRING; {mandatory} mockFn : STRING; END_VAR
    END_FUNCTION
END_NAMESPACE";

        public static (List<Diagnostic> Diagnostics, IAxUnitAnalyzerResult Result) Analyze(params string[] sources)
        {
            // .Result blocks on the async parse. The index i yields test0.st, test1.st and so on,
            // which the expected locations name.
            var trees = sources.Select((s, i) => STParser.ParseTextAsync(new StringText(s, $"test{i}.st")).Result);
            var compilation = Compilation.Create(trees).Result;
            var diagnostics = compilation.GetDiagnostics().ToList();
            var analyzer = new AxUnitAnalyzer();
            analyzer.Analyze(compilation, diagnostics.Add);
            return (diagnostics, (IAxUnitAnalyzerResult)analyzer.AnalyzerResult());
        }

        public static T Get<T>(this IAxUnitAnalyzerResult result) where T : class
        {
            // Gives null when the result holds no value of type T.
            return result.TryGetValue<T>(out var value) ? value : null;
        }

        // "Severity:Code" of each diagnostic, in the order reported
        public static string Codes(this IEnumerable<Diagnostic> diagnostics)
        {
            return string.Join(" ", diagnostics.Select(d => $"{d.Severity}:{d.DiagnosticCode}"));
        }

        public static int Line(this Diagnostic diagnostic)
        {
            return diagnostic.Location.GetLineSpan().StartLinePosition.Line + 1;
        }
    }
}
