/*
 * Records one mocking request: where the call appears, the signatures of the mock and of the
 * mocked function, and which kind of construct is mocked. Values are only stored and never checked
 * here.
 */
using AX.Text;

namespace AxUnit.Analyzer.Mocking
{
    public enum MockingTarget
    {
        Fc,     //Mock a function call
        Fb,     //Mock a functionblock-declaration
        Method, //Mock a method declaration
    }

    public class MockInformation
    {
        /// <summary>
        /// The target defaults to Fc when the argument is omitted.
        /// </summary>
        public MockInformation(
            FileLinePositionSpan callLocation,
            IAxUnitFunctionDeclaration mockFnDeclaration,
            IAxUnitFunctionDeclaration mockeeFnDeclaration,
            MockingTarget mockingTarget = MockingTarget.Fc)
        {
            MockFnDeclaration = mockFnDeclaration;
            MockeeFnDeclaration = mockeeFnDeclaration;
            MockingTarget = mockingTarget;
            CallLocation = callLocation;
        }

        public FileLinePositionSpan CallLocation { get; }
        public IAxUnitFunctionDeclaration MockeeFnDeclaration { get; }
        public IAxUnitFunctionDeclaration MockFnDeclaration { get; }
        public MockingTarget MockingTarget { get; }
    }
}
