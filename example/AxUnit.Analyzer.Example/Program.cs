// Does what the compiler does for the analyzer: parse, compile, analyze, then read the analyzer's result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AX.ST.Semantic;
using AX.ST.Syntax.Parser;
using AX.Text;
using AX.Text.Diagnostics;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;

// Select is lazy, so each file is read and parsed only when the sequence is enumerated, and
// .Result blocks on each parse in turn.
var trees = args.Select(f => STParser.ParseTextAsync(new StringText(File.ReadAllText(f), f)).Result);
var compilation = Compilation.Create(trees).Result;
var diagnostics = compilation.GetDiagnostics().ToList();
var analyzer = new AxUnitAnalyzer();
// The analyzer appends to the same list as the compiler, so the loop below prints both kinds and
// the exit code weighs both.
analyzer.Analyze(compilation, diagnostics.Add);

foreach (var d in diagnostics)
{
    var span = d.Location.GetLineSpan();
    // Line is counted from zero, so one is added for printing.
    Console.WriteLine($"{span.Filename}({span.StartLinePosition.Line + 1}): {d.Severity} {d.DiagnosticCode}: {d.Message}");
}

// The direct cast throws if the result is no IAxUnitAnalyzerResult; each TryGetValue below prints
// its section only when the result holds a value of that type.
var result = (IAxUnitAnalyzerResult)analyzer.AnalyzerResult();
if (result.TryGetValue<IEnumerable<AxUnitTestDeclaration>>(out var tests))
{
    foreach (var test in tests)
    {
        Console.WriteLine($"test {test.TestMethodName} ({test.FileName}:{test.Line})");
        foreach (var testCase in test.Pragmas)
        {
            Console.WriteLine($"  case ({testCase.PragmaText})");
        }
    }
}
if (result.TryGetValue<IEnumerable<MockInformation>>(out var mocks))
{
    foreach (var mock in mocks)
    {
        Console.WriteLine($"mock {mock.MockeeFnDeclaration.Name} with {mock.MockFnDeclaration.Name} ({mock.MockingTarget}, line {mock.CallLocation.StartLinePosition.Line + 1})");
    }
}
// Exit code 1 when any diagnostic, from compiler or analyzer, is an error; warnings alone give 0.
return diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error) ? 1 : 0;
