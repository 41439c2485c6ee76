/*
 * Turns runner events into colored text lines and hands every piece of text, with its color, to a
 * caller-supplied delegate, so the sink (console, log, anything else) is decided outside this
 * class. Every public method is one event of ITestRunnerOutput and writes its own block: run
 * banner, discovered cases, step timing, per-test details plus a statistics block, and coverage
 * per entry. All writing funnels through the private Write/WriteLine overloads into WriteAction,
 * and the color of each piece is read from Colors at the moment it is written.
 */
using System;
using System.Drawing;
using System.Linq;
using AxUnit.Runner.Core;
using AxUnit.Runner.Core.MetaData;
using AxUnit.Runner.Core.MetaData.CodeCoverage;
using AxUnit.Runner.Core.Results.Coverage;
using AxUnit.Runner.Core.Results.TestingResult;

namespace AxUnit.Runner.Output
{
    /// <summary>
    /// Service returns testing result in human readable format. Service has to be initialized with <c>writeAction</c> defining, what to do with result.
    /// </summary>
    internal sealed class HumanReadableOutput : ITestRunnerOutput
    {
        /// <summary>
        /// Receives each text fragment and its color; line breaks are already part of the text, so
        /// the delegate should not add its own.
        /// </summary>
        public Action<string, Color> WriteAction { get; }

        /// <summary>
        /// Read on every write, so swapping it between events changes the colors of later output
        /// only.
        /// </summary>
        public ColorSettings Colors { get; set; }

        public HumanReadableOutput(Action<string, Color> writeAction) : this(writeAction, new ColorSettings())
        {
        }

        public HumanReadableOutput(Action<string, Color> writeAction, ColorSettings cSettings)
        {
            WriteAction = writeAction;
            Colors = cSettings;
        }

        private void WriteLine()
        {
            WriteLine(string.Empty, Colors.DefaultColor);
        }

        private void WriteLine(string msg)
        {
            WriteLine(msg, Colors.DefaultColor);
        }

        private void WriteLine(string msg, Color color)
        {
            // Appends Environment.NewLine to the text, so a line break is sent in the same call as
            // the text, in the same color.
            WriteAction.Invoke(msg + Environment.NewLine, color);
        }

        /// <summary>
        /// Sends every fragment as a separate call and then ends the line with an empty
        /// default-colored newline, so a line can mix colors, e.g. "  [", status, "] ".
        /// </summary>
        private void WriteLine(params (string, Color)[] texts)
        {
            Write(texts);
            WriteLine();
        }

        /// <summary>
        /// Writes fragments in array order without a trailing newline; an empty array writes
        /// nothing.
        /// </summary>
        private void Write(params (string, Color)[] texts)
        {
            foreach ((string text, Color color) in texts)
            {
                WriteAction.Invoke(text, color);
            }
        }

        public void RunStarting(string usedEngine, string binaryDir, string outputDir)
        {
            // Shown when no output directory was given; null and "" both count as not set.
            string outputPath = "<not set>";
            if (!string.IsNullOrEmpty(outputDir))
            {
                outputPath = outputDir;
            }

            WriteLine("Starting AxUnit", Colors.MessageColor);
            WriteLine();
            WriteLine(("Used engine: " + usedEngine, Colors.InfoColor));
            WriteLine();
            WriteLine("binaries: " + binaryDir);
            WriteLine("results:  " + outputPath);
            WriteLine();
            WriteLine("  Run started", Colors.MessageColor);
            WriteLine("----------------");
            WriteLine((" status", Colors.InfoColor));
            WriteLine();
        }

        public void RunFinished(int failedTests)
        {
            WriteLine();
            WriteLine((string.Format("=== Program ended with {0} failed tests ===", failedTests), Colors.MessageColor));
        }

        public void TestResultsAvailable(AxUnitTestResult result)
        {
            WriteLine(Environment.NewLine + "----------------" + Environment.NewLine, Colors.DefaultColor);

            // title
            WriteLine((" Test summary", Colors.InfoColor));
            WriteLine();

            // Starts as passed and switches to failed only if at least one flattened test case
            // reports IsFailed.
            Color overallResultColor = Colors.OkColor;
            var overallResultString = "passed";

            // Flattens all test results into one array of test cases; totals, the overall result
            // and the counts below are all taken from it.
            var testCaseResults = result
                .TestResults
                .SelectMany(tr => tr.TestCases)
                .ToArray();

            if (testCaseResults.Any(tcr => tcr.TestStatus.IsFailed()))
            {
                overallResultColor = Colors.ErrorColor;
                overallResultString = "failed";
            }

            WriteLine(("Test details: ", Colors.DefaultColor));
            // test details
            foreach (var testResult in result.TestResults)
            {
                WriteLine((" " + testResult.TestName, Colors.MessageColor));
                foreach (var testCaseResult in testResult.TestCases)
                {
                    if (testCaseResult.TestStatus.IsFailed())
                    {
                        // Failed cases show their status in the error color and use "]: " before
                        // the parameter; other cases use the ok color and "] ".
                        WriteLine(
                            ("  [", Colors.DefaultColor),
                            (testCaseResult.TestStatus.ToString(), Colors.ErrorColor),
                            ("]: ", Colors.DefaultColor),
                            (testCaseResult.TestCaseParameter, Colors.DefaultColor));
                    }
                    else
                    {
                        WriteLine(
                            ("  [", Colors.DefaultColor),
                            (testCaseResult.TestStatus.ToString(), Colors.OkColor),
                            ("] ", Colors.DefaultColor),
                            (testCaseResult.TestCaseParameter, Colors.DefaultColor));
                    }

                    // Assert details are printed only when the status equals
                    // TestCaseStatus.Failed, while the color choice above uses IsFailed().
                    if (testCaseResult.TestStatus == TestCaseStatus.Failed)
                    {
                        foreach (var failedAssert in testCaseResult.FailedAsserts)
                        {
                            // Each failed assert prints its message, then its location as "\t at
                            // source:line:column", e.g. "\t at MyTest.st:12:5", then an empty
                            // line.
                            WriteLine((string.Empty, Colors.DefaultColor), ("\t" + failedAssert.Item2, Colors.DefaultColor));
                            WriteLine(
                                (string.Empty, Colors.DefaultColor),
                                (string.Format("\t at {0}:{1}:{2}", failedAssert.Item1.SourceName, failedAssert.Item1.StartLine, failedAssert.Item1.StartColumn), Colors.DefaultColor));
                            WriteLine();
                        }
                    }
                }

                WriteLine();
            }

            // These are lazy queries over the array; each Count() below walks the array once more.
            var executedTestCaseResults = testCaseResults.Where(tcr => tcr.TestStatus.WasExecuted());
            var passedTestCaseResults = testCaseResults.Where(r => r.TestStatus.IsPassed());
            var failedTestCaseResults = testCaseResults.Where(r => r.TestStatus.IsFailed());
            var skippedTestCaseResults = testCaseResults.Where(r => r.TestStatus.IsSkipped());
            var ignoredTestCaseResults = testCaseResults.Where(r => r.TestStatus.IsIgnored());

            // failed tests - information about asserts
            var failedTestsWithoutFailedAsserts = failedTestCaseResults.Where(ft => !ft.FailedAsserts.Any()).ToList();
            // Shown when a failed case carries no failed asserts at all; the count tells how many
            // failed cases are listed without any assert message or location.
            if (failedTestsWithoutFailedAsserts.Any())
            {
                WriteLine();
                WriteLine(("The count of failed asserts exceeded the reserved resources!", Colors.ErrorColor));
                WriteLine(
                    (string.Format("Therefore {0} failed tests don't have assert information.", failedTestsWithoutFailedAsserts.Count()),
                        Colors.DefaultColor));
                WriteLine();
            }

            // test statistic block
            WriteLine(("Overall result [", Colors.DefaultColor), (overallResultString, overallResultColor), ("]", Colors.DefaultColor));
            WriteLine();
            // Total counts every flattened case, executed or not, so it can exceed the executed
            // count.
            WriteLine(("Tests total:   ", Colors.DefaultColor), (testCaseResults.Length.ToString(), Colors.MessageColor));
            WriteLine(("Test executed: ", Colors.DefaultColor), (executedTestCaseResults.Count().ToString(), Colors.MessageColor));
            WriteLine((" passed:  ", Colors.DefaultColor), (passedTestCaseResults.Count().ToString(), Colors.OkColor));
            WriteLine((" failed:  ", Colors.DefaultColor), (failedTestCaseResults.Count().ToString(), Colors.ErrorColor));
            WriteLine((" skipped: ", Colors.DefaultColor), (skippedTestCaseResults.Count().ToString(), Colors.ErrorColor));
            WriteLine((" ignored: ", Colors.DefaultColor), (ignoredTestCaseResults.Count().ToString(), Colors.ErrorColor));
            WriteLine();
        }

        public void CoverageResultsAvailable(AxUnitCoverageResult result)
        {
            // With no coverage entries the whole section, header included, is left out.
            if (result.CoverageResults.Count == 0)
            {
                return;
            }

            WriteLine(Environment.NewLine + "----------------" + Environment.NewLine, Colors.DefaultColor);
            WriteLine(" Code Coverage", Colors.InfoColor);
            WriteLine();

            foreach (var singleResult in result.CoverageResults)
            {
                // Entries named "TestProgram" are left out of the listing.
                if (singleResult.Name == "TestProgram")
                {
                    continue;
                }

                // Stored as floats, so the counts appear in the "[covered/total blocks]" text as
                // float values, e.g. 3 and 4 give "[3/4 blocks]".
                float covered = singleResult.TracePointResults.Count(t => t.Covered);
                float total = singleResult.TracePointResults.Count;
                var percentage = singleResult.CalculateCoveragePercentage();
                // Strictly above 75 gets the ok color; a percentage of exactly 75 is shown in the
                // error color.
                Color color = percentage > 75.0f ? Colors.OkColor : Colors.ErrorColor;

                WriteLine(
                    (singleResult.Name + ":" + Environment.NewLine, Colors.MessageColor),
                    (string.Format(" Covered [{0}/{1} blocks]: ", covered, total), Colors.DefaultColor),
                    (string.Format(" {0}%", percentage), color));
                WriteLine();
            }
        }

        public void StepStarting(string step)
        {
            // The step name is sent with a trailing space, then the line is ended separately.
            Write(("-> current step: ", Colors.DefaultColor), (step + " ", Colors.InfoColor));
            WriteLine();
        }

        public void StepFinished(string step, TimeSpan elapsedTime)
        {
            // Duration is written as the raw TotalSeconds double, e.g. 1.5 for 1500 ms.
            WriteLine(
                ("--> " + step + " done: duration [s]: ", Colors.DefaultColor),
                (string.Format("{0}", elapsedTime.TotalSeconds), Colors.InfoColor));
        }

        public void TestCasesAvailable(TestMetaData meta)
        {
            // The count line comes first, then one "- name(parameter)" line per discovered test
            // case in list order.
            var metaTc = meta.TestCasesMetaData.TestsMetaInformation;
            WriteLine((string.Format("Discovered {0} test cases:", metaTc.Count), Colors.DefaultColor));

            foreach (var testCase in meta.TestCasesMetaData.TestsMetaInformation)
            {
                WriteLine(("- " + testCase.Name + "(" + testCase.Parameter + ")", Colors.DefaultColor));
            }
        }
    }
}
