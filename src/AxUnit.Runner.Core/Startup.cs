using System;
using AxUnit.Runner.Core.MetaData;
using AxUnit.Runner.Core.Results.Coverage;
using AxUnit.Runner.Core.Results.TestingResult;

namespace AxUnit.Runner.Core
{
    /// <summary>
    /// Exit codes of the runner that are not a count of failed tests.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>
        /// Negative, so none of them can be read as a count of failed tests, which is zero or more.
        /// </summary>
        InvalidArgumentsProvided = -1,
        ApplicationNotFound = -2,
        NoTestCasesAvailable = -3
    }

    /// <summary>
    /// An error that ends the run with its message and its exit code.
    /// </summary>
    public class ExpectedException : Exception
    {
        /// <summary>
        /// Takes the inner exception's message, which is what ConsoleApplication prints before
        /// exiting with ErrorCode.
        /// </summary>
        public ExpectedException(Exception inner, ErrorCodes errorCode) : base(inner.Message, inner)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }

    public class StartupOptions
    {
        public string LoadableDir { get; set; }
        public string OutputDir { get; set; }
        public string PlaylistFile { get; set; }
        public bool MetaDataOnly { get; set; }
        public bool MachineReadableOutputOnly { get; set; }
        public string TempFileWithUuid { get; set; }
    }

    public interface ITestRunnerOutput
    {
        void RunStarting(string usedEngine, string binaryDir, string outputDir);
        void StepStarting(string step);
        void StepFinished(string step, TimeSpan elapsedTime);
        void TestCasesAvailable(TestMetaData meta);
        void TestResultsAvailable(AxUnitTestResult result);
        void CoverageResultsAvailable(AxUnitCoverageResult result);
        /// <summary>
        /// failedTests counts test cases that failed or hit an internal error.
        /// </summary>
        void RunFinished(int failedTests);
    }

    /// <summary>
    /// A place in the sources: of an assert in the metadata, or of a failed assert in the results.
    /// </summary>
    public class AssertLocation
    {
        /// <summary>
        /// A column of 0 means the metadata gave none.
        /// </summary>
        public AssertLocation(string sourceName, int startLine, int startColumn)
        {
            SourceName = sourceName;
            StartLine = startLine;
            StartColumn = startColumn;
        }

        public string SourceName { get; }
        public int StartLine { get; }
        public int StartColumn { get; }
    }
}
