using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AxUnit.Runner.Core.MetaData;
using AxUnit.Runner.Core.Results.Coverage;
using AxUnit.Runner.Core.Results.TestingResult;
using AxUnit.Runner.Core.Writer;

namespace AxUnit.Runner.Core.Runner
{
    /// <summary>
    /// What a plug-in's engine does for the runner: it runs test cases on its target and tells what they did.
    /// </summary>
    public interface IExecutingEngine
    {
        string Name { get; }
        string BinaryDirectory { get; }
        string OutputDirectory { get; }

        /// <summary>Runs one test case; its status and failed asserts are what the target reports.</summary>
        TestCaseResult RunTestCase(int id);

        /// <summary>The coverage trace points that the test cases hit.</summary>
        ISet<int> GetCoveredTracePoints();
    }

    public class TestRunResult
    {
        public TestRunResult(AxUnitTestResult testCaseResults, AxUnitCoverageResult coverageResults)
        {
            TestCaseResults = testCaseResults;
            CoverageResults = coverageResults;
        }

        public AxUnitTestResult TestCaseResults { get; }
        public AxUnitCoverageResult CoverageResults { get; }
    }

    public class TestRunner
    {
        public const string ResultFileName = "TestResult.xml";

        /// <summary>
        /// writeFile receives a file name and a callback that fills the stream. Where the file goes
        /// is up to the caller.
        /// </summary>
        public TestRunner(TestMetaData metaData, IExecutingEngine engine, Action<string, Action<Stream>> writeFile, ITestRunnerOutput output)
        {
            MetaData = metaData;
            Engine = engine;
            WriteFile = writeFile;
            Output = output;
        }

        private TestMetaData MetaData { get; }
        private IExecutingEngine Engine { get; }
        private Action<string, Action<Stream>> WriteFile { get; }
        private ITestRunnerOutput Output { get; }

        /// <summary>
        /// Tests run first, then their results are reported and written. Coverage comes last,
        /// because its trace points are the ones the test cases hit. When no coverage metadata is
        /// loaded, coverage is skipped and left null in the result.
        /// </summary>
        public TestRunResult RunTests()
        {
            Output.RunStarting(Engine.Name, Engine.BinaryDirectory, Engine.OutputDirectory);

            var testResult = Step("Run tests", RunTestCases);
            Output.TestResultsAvailable(testResult);
            Step("Write results", () =>
            {
                WriteFile(ResultFileName, stream => TestResultWriter.Write(testResult, stream));
                return ResultFileName;
            });

            AxUnitCoverageResult coverageResult = null;
            if (MetaData.CoverageMetaData != null)
            {
                coverageResult = Step("Evaluate coverage", EvaluateCoverage);
                Output.CoverageResultsAvailable(coverageResult);
            }

            // Counts test cases, not tests, and includes internal errors along with failures.
            Output.RunFinished(testResult.TestResults.SelectMany(r => r.TestCases).Count(tc => tc.TestStatus.IsFailed()));
            return new TestRunResult(testResult, coverageResult);
        }

        /// <summary>
        /// Reports the start of a step, times it, and reports its finish. If action throws,
        /// StepFinished is not reported and the exception passes on.
        /// </summary>
        private T Step<T>(string step, Func<T> action)
        {
            Output.StepStarting(step);
            var stopwatch = Stopwatch.StartNew();
            var result = action();
            Output.StepFinished(step, stopwatch.Elapsed);
            return result;
        }

        private AxUnitTestResult RunTestCases()
        {
            var testCases = MetaData.TestCasesMetaData.TestsMetaInformation.Select(tc =>
            {
                // A case left out by the playlist never reaches the engine. It gets a NotRun
                // result carrying only its ID.
                var result = MetaData.Playlist.Contains(tc) ? Engine.RunTestCase(tc.ID) : new TestCaseResult { Id = tc.ID };
                result.TestCaseParameter = tc.Parameter;
                return (tc.Name, Result: result);
            }).ToList();

            // GroupBy keeps the order in which names first appear, so tests stay in metadata
            // order.
            return new AxUnitTestResult(testCases
                .GroupBy(tc => tc.Name, tc => tc.Result)
                .Select(g => new TestResult(g.Key, g.ToList()))
                .ToList());
        }

        private AxUnitCoverageResult EvaluateCoverage()
        {
            // A trace point counts as covered only if its ID is in the engine's set.
            var covered = Engine.GetCoveredTracePoints();
            return new AxUnitCoverageResult(MetaData.CoverageMetaData.Functions
                .Select(f => new CoverageResult(f.Name, f.TracePoints.Select(id => new TracePointResult(id, covered.Contains(id))).ToList()))
                .ToList());
        }
    }
}
