using System.Collections.Generic;
using AX.Text;

namespace AxUnit.Analyzer
{
    internal interface ITestData
    {
        IEnumerable<string> InputParameterList { get; }
        string TestCaseParameter { get; }
        string FunctionName { get; }
        string NamespaceName { get; }
        Location PragmaLocation { get; }
        Location FunctionLocation { get; }
    }
}
