using System.Collections.Generic;
using AX.Text;
using static AxUnit.Analyzer.StCodeGenerator.TestsourceGenerator;

namespace AxUnit.Analyzer.StCodeGenerator
{
    internal class TestData : ITestData
    {
        public string FunctionName { get; }
        /// <summary>
        /// Inserted verbatim between the parentheses of the generated call.
        /// </summary>
        public string TestCaseParameter { get; }
        public string NamespaceName { get; }
        /// <summary>
        /// Each entry becomes one VAR_INPUT line ending in ";". The entries are also concatenated
        /// into the key that groups identical function stubs.
        /// </summary>
        public IEnumerable<string> InputParameterList { get; }

        public Location PragmaLocation { get; }
        public Location FunctionLocation { get; }

        public string PragmaContent { get; }

        public TestData(
            string testName,
            string namespaceName,
            IEnumerable<string> inputParameter,
            string testCaseParameter,
            Location pragmaLocation = null,
            Location functionLocation = null,
            string pragmaContent = null)
        {
            FunctionName = testName;
            TestCaseParameter = testCaseParameter;
            PragmaLocation = pragmaLocation;
            InputParameterList = inputParameter;
            NamespaceName = namespaceName;

            FunctionLocation = functionLocation;
            PragmaContent = pragmaContent;
        }
    }
}
