/*
 * Reports runner events as single-line JSON documents passed to a caller-supplied string delegate,
 * for tools that parse the runner's output. Only discovered test cases and test results produce
 * JSON; the other events are empty, so this output prints no banner, steps or coverage.
 * TestCasesAvailable also writes progress text straight to the console, separate from the
 * delegate. Status enums become fixed lowercase strings via FormatStatus.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using AxUnit.Runner.Core;
using AxUnit.Runner.Core.MetaData;
using AxUnit.Runner.Core.MetaData.CodeCoverage;
using AxUnit.Runner.Core.Results.Coverage;
using AxUnit.Runner.Core.Results.TestingResult;

namespace AxUnit.Runner.Output
{
    internal class MachineReadableOutput : ITestRunnerOutput
    {
        /// <summary>
        /// Holds the delegate that receives each serialized JSON string; one call per reported
        /// event.
        /// </summary>
        private Action<string> WriteLine;

        public MachineReadableOutput(Action<string> writeLine)
        {
            WriteLine = writeLine;
        }

        /// <summary>
        /// Left empty: the failed count is not part of the JSON output.
        /// </summary>
        public void RunFinished(int failedTests)
        {
        }

        /// <summary>
        /// Emits one object {testResults: [...]} with an entry per test case across all tests,
        /// carrying its id, status string, owning test name, parameter, an always-empty message and
        /// its failed asserts (source path, line, message, expected/actual text and stack trace).
        /// The failedAsserts queries stay lazy and are enumerated by the serializer while writing.
        /// </summary>
        [Obsolete("see comment in code")]
        public void TestResultsAvailable(AxUnitTestResult result)
        {
            // the wrapping object is only here to beautify the output
            WriteLine(JsonSerializer.Serialize(new
            {
                testResults = result
                    .TestResults
                    .SelectMany(r => r.TestCases.Select(y =>
                        new
                        {
                            id = y.Id,
                            status = this.FormatStatus(y.TestStatus),
                            name = r.TestName,
                            parameter = y.TestCaseParameter,
                            message = "",
                            failedAsserts = y.FailedAsserts.Select(p =>
                                new
                                {
                                    path = p.Item1.SourceName,
                                    line = p.Item1.StartLine,
                                    message = p.Item2,
                                    expectedActual = p.Item4,
                                    stackTrace = p.Item3
                                }
                            )
                        }
                    ))
                    .ToArray()
            }, (JsonSerializerOptions)null));
        }

        /// <summary>
        /// Maps each known status to its JSON text; Skipped is written as "ignored". Any other
        /// value throws ArgumentOutOfRangeException, which aborts serialization of the whole
        /// result.
        /// </summary>
        private string FormatStatus(TestCaseStatus testCaseStatus) => testCaseStatus switch
        {
            TestCaseStatus.NotRun => "not-run",
            TestCaseStatus.Passed => "passed",
            TestCaseStatus.Failed => "failed",
            TestCaseStatus.Skipped => "ignored",
            TestCaseStatus.InternalError => "internal-error",
            _ => throw new ArgumentOutOfRangeException(nameof(testCaseStatus), testCaseStatus, null),
        };

        /// <summary>
        /// Coverage, step and run-start events produce no JSON output here.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void CoverageResultsAvailable(AxUnitCoverageResult result)
        {
        }

        [ExcludeFromCodeCoverage]
        public void StepStarting(string step)
        {
        }

        [ExcludeFromCodeCoverage]
        public void StepFinished(string step, TimeSpan elapsedTime)
        {
        }

        public void TestCasesAvailable(TestMetaData meta)
        {
            // Goes to standard output directly, not through the delegate.
            Console.WriteLine(string.Format("TestCasesAvailable: '{0}'", meta.TestCasesMetaData.TestsMetaInformation.Count));

            // The null options cast picks the overload taking JsonSerializerOptions; null means
            // default settings, so the result is one unindented line with the anonymous property
            // names as written.
            WriteLine(JsonSerializer.Serialize(new
            {
                testCases = meta
                    .TestCasesMetaData
                    .TestsMetaInformation
                    .Select(x =>
                    {
                        Console.WriteLine("TestCasesAvailable select: '" + x.ID + "'");
                        // Cases with a source location get the full shape; the rest get only id,
                        // name and parameter, so consumers must treat assertLocations and
                        // sourceLocation as optional.
                        if (x.SourceLocation.HasValue)
                        {
                            // Both shapes are cast to object so they fit one array; the serializer
                            // then writes each element by its runtime type.
                            return (object)new
                            {
                                // A null AssertLocations is written as an empty string rather than
                                // JSON null, so the field's type varies between entries.
                                id = x.ID,
                                name = x.Name,
                                parameter = x.Parameter,
                                assertLocations = (x.AssertLocations != null ? (object)x.AssertLocations : string.Empty),
                                sourceLocation = new { path = x.SourceLocation.Value.Item1, line = x.SourceLocation.Value.Item2 }
                            };
                        }
                        else
                        {
                            return (object)new
                            {
                                id = x.ID,
                                name = x.Name,
                                parameter = x.Parameter
                            };
                        }

                    }).ToArray()
            }, (JsonSerializerOptions)null));
        }

        [ExcludeFromCodeCoverage]
        public void RunStarting(string usedEngine, string binaryDir, string outputDir)
        {
        }
    }
}
