/*
 * Outcomes of a test run, nested as run, test and test case, where each case carries a status and
 * the asserts that failed in it.
 */
using System.Collections.Generic;

namespace AxUnit.Runner.Core.Results.TestingResult
{
    public enum TestCaseStatus
    {
        NotRun,
        Passed,
        Failed,
        Skipped,
        InternalError
    }

    public static class TestCaseStatusExtensions
    {
        public static bool IsPassed(this TestCaseStatus status) => status == TestCaseStatus.Passed;

        /// <summary>
        /// InternalError counts as failed, so WasExecuted holds for Passed, Failed and
        /// InternalError and is false for NotRun and Skipped.
        /// </summary>
        public static bool IsFailed(this TestCaseStatus status) => status is TestCaseStatus.Failed or TestCaseStatus.InternalError;

        public static bool WasExecuted(this TestCaseStatus status) => status.IsPassed() || status.IsFailed();

        /// <summary>Not run: left out by the playlist, or not reached by the target.</summary>
        public static bool IsSkipped(this TestCaseStatus status) => status == TestCaseStatus.NotRun;

        /// <summary>Skipped by the test itself; machine-readable output calls it "ignored".</summary>
        public static bool IsIgnored(this TestCaseStatus status) => status == TestCaseStatus.Skipped;
    }

    public class TestCaseResult
    {
        public int Id { get; set; }
        /// <summary>
        /// NotRun is the enum's default value, so a case whose status is never set reads as not
        /// run.
        /// </summary>
        public TestCaseStatus TestStatus { get; set; }
        public string TestCaseParameter { get; set; }
        /// <summary>
        /// Starts as an empty list, not null, so entries can be added and Any() tested without a
        /// null check.
        /// </summary>
        public List<(AssertLocation Location, string Message, string StackTrace, string ExpectedActual)> FailedAsserts { get; set; } = new();
    }

    public class TestResult
    {
        public TestResult(string testName, List<TestCaseResult> testCases)
        {
            TestName = testName;
            TestCases = testCases;
        }

        public string TestName { get; }
        public List<TestCaseResult> TestCases { get; }
    }

    public class AxUnitTestResult
    {
        public AxUnitTestResult(List<TestResult> testResults)
        {
            TestResults = testResults;
        }

        public List<TestResult> TestResults { get; }
    }
}
