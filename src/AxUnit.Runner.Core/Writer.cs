/*
 * Writes run results to one XML stream. Totals go on the root, then a testsuite for each test
 * holds a testcase for each of its cases. Each testcase gets failure, error or skipped children
 * according to the case's status.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AxUnit.Runner.Core.Results.TestingResult;

namespace AxUnit.Runner.Core.Writer
{
    /// <summary>
    /// Writes test results as JUnit-style XML: a testsuite a test, a testcase a test case.
    /// </summary>
    public static class TestResultWriter
    {
        public static void Write(AxUnitTestResult result, Stream stream)
        {
            // Cases of all tests flattened, used only for the root totals.
            var cases = result.TestResults.SelectMany(r => r.TestCases).ToList();
            // InternalError counts under errors, not failures, and skipped counts every case not
            // executed, NotRun and Skipped alike. A testcase name adds the parameter in
            // parentheses, e.g. Ns.Test(a:=1), or Ns.Test() when it is empty.
            new XDocument(new XElement("testsuites",
                new XAttribute("tests", cases.Count),
                new XAttribute("failures", cases.Count(c => c.TestStatus == TestCaseStatus.Failed)),
                new XAttribute("errors", cases.Count(c => c.TestStatus == TestCaseStatus.InternalError)),
                new XAttribute("skipped", cases.Count(c => !c.TestStatus.WasExecuted())),
                result.TestResults.Select(r => new XElement("testsuite",
                    new XAttribute("name", r.TestName),
                    new XAttribute("tests", r.TestCases.Count),
                    r.TestCases.Select(c => new XElement("testcase",
                        new XAttribute("classname", r.TestName),
                        new XAttribute("name", $"{r.TestName}({c.TestCaseParameter})"),
                        StatusElements(c))))))).Save(stream);
        }

        /// <summary>
        /// A failed case gives one failure element per failed assert, with text such as "at
        /// test.st:5:9 " followed by the expected/actual text; a failure without asserts gets a
        /// bare element, and both NotRun and Skipped give skipped.
        /// </summary>
        private static IEnumerable<XElement> StatusElements(TestCaseResult testCase) => testCase.TestStatus switch
        {
            TestCaseStatus.Failed when testCase.FailedAsserts.Any() => testCase.FailedAsserts.Select(a => new XElement("failure",
                new XAttribute("message", a.Message ?? string.Empty),
                $"at {a.Location.SourceName}:{a.Location.StartLine}:{a.Location.StartColumn} {a.ExpectedActual}")),
            TestCaseStatus.Failed => new[] { new XElement("failure") },
            TestCaseStatus.InternalError => new[] { new XElement("error") },
            TestCaseStatus.Passed => Enumerable.Empty<XElement>(),
            _ => new[] { new XElement("skipped") }
        };
    }
}
