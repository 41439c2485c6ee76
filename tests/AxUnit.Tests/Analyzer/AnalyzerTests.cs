/*
 * Tests the AxUnit analyzer by passing Structured Text sources through Host.Analyze and checking
 * three things: the diagnostics it reports, and the test declarations and mock information it
 * stores in its result. Each source is named test<i>.st after its position, so an expected
 * location such as test0.st:10 means the first source at a 1-based line. Expected diagnostics are
 * compared as the space-joined 'Severity:Code' string from Host.Codes, so an empty string means
 * none were reported and the order matters. The mock tests pass Host.MockLibrary first so that
 * calls to AxUnit.Mocking.Mock bind.
 */
using System.Collections.Generic;
using System.Linq;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using Xunit;

namespace AxUnit.Tests.Analyzer
{
    public class AnalyzerTests
    {
        private static string Tests(IAxUnitAnalyzerResult result)
        {
            return string.Join(" | ", result.Get<IEnumerable<AxUnitTestDeclaration>>()
                .OrderBy(t => t.TestMethodName)
                .Select(t => $"{t.TestMethodName}@{t.FileName}:{t.Line} " + string.Join(" ", t.Pragmas.Select(p => $"[{p.PragmaText}]"))));
        }

        [Fact]
        public void DiscoversTestFunctionsAndPublicFixtureMethodsWithTheirCases()
        {
            var (diagnostics, result) = Host.Analyze(@"NAMESPACE A.B
    {Test(x := 1, y := TRUE)}
    {Test(y := FALSE, x := INT#-2)}
    FUNCTION F
        VAR_INPUT x : INT; y : BOOL; END_VAR
    END_FUNCTION
    {TestFixture}
    CLASS C
        {Test}
        METHOD PUBLIC M
        END_METHOD
        METHOD PUBLIC Helper
        END_METHOD
    END_CLASS
END_NAMESPACE");

            Assert.Empty(diagnostics);
            Assert.Equal("A.B.C.M@test0.st:10 [] | A.B.F@test0.st:4 [x:=1,y:=TRUE] [x:=INT#-2,y:=FALSE]", Tests(result));
        }

        [Theory]
        [InlineData("{Testing}", "Warning:AxUnit.InvalidPragma")]
        [InlineData("{Test(x := 1}", "Error:AxUnit.InvalidPragma")]
        [InlineData("{Test()}", "Error:AxUnit.PragmaNotDefined")]
        [InlineData("{Test(x := N.T)}", "Error:AxUnit.NotConstant")]
        [InlineData("{Test(x := 1)} {Test(x := INT#1)}", "Error:AxUnit.RedefinedTest")]
        [InlineData("{Test(x := 1, z := 2)}", "Error:ST0003")]
        [InlineData("{Test(x := 70000)}", "Error:ST0004")]
        [InlineData("{Test(x := 'one')}", "Error:ST0004")]
        public void ReportsFaultyTestPragmasAtThePragma(string pragmas, string expected)
        {
            var (diagnostics, _) = Host.Analyze($@"NAMESPACE N
    {pragmas}
    FUNCTION T
        VAR_INPUT x : INT; END_VAR
    END_FUNCTION
END_NAMESPACE");

            Assert.Equal(expected, diagnostics.Codes());
            Assert.All(diagnostics, d => Assert.Equal(("test0.st", 2), (d.Location.GetLineSpan().Filename, d.Line())));
        }

        /// <summary>
        /// A test function must not return a value. VAR, VAR_IN_OUT and VAR_EXTERNAL (also
        /// CONSTANT) are accepted, as the empty expected string shows, while VAR_TEMP and
        /// VAR_OUTPUT are refused. A struct input is an unsupported datatype, a test method must be
        /// public, and its class must carry TestFixture.
        /// </summary>
        [Theory]
        [InlineData("{Test} FUNCTION T : INT END_FUNCTION", "Error:AxUnit.NoReturnValue")]
        [InlineData("{Test} FUNCTION T VAR_TEMP t : INT; END_VAR END_FUNCTION", "Error:AxUnit.SectionNotSupported")]
        [InlineData("{Test} FUNCTION T VAR_OUTPUT o : INT; END_VAR END_FUNCTION", "Error:AxUnit.SectionNotSupported")]
        [InlineData("{Test} FUNCTION T VAR_INPUT END_VAR VAR v : INT; END_VAR VAR_IN_OUT io : INT; END_VAR "
            + "VAR_EXTERNAL e : INT; END_VAR VAR_EXTERNAL CONSTANT c : INT; END_VAR END_FUNCTION", "")]
        [InlineData("TYPE S : STRUCT a : INT; END_STRUCT; END_TYPE {Test} FUNCTION T VAR_INPUT s : S; END_VAR END_FUNCTION",
            "Error:AxUnit.DatatypeNotSupported")]
        [InlineData("{TestFixture} CLASS C {Test} METHOD PRIVATE M END_METHOD END_CLASS", "Error:AxUnit.OnlyPublicMethods")]
        [InlineData("CLASS C {Test} METHOD PUBLIC M END_METHOD END_CLASS", "Error:AxUnit.TestFixturePragma")]
        public void ChecksTheTestPous(string declaration, string expected)
        {
            var (diagnostics, _) = Host.Analyze($"NAMESPACE N {declaration} END_NAMESPACE");

            Assert.Equal(expected, diagnostics.Codes());
        }

        [Fact]
        public void WarnsAboutCallsOfTargetDummies()
        {
            var (diagnostics, _) = Host.Analyze(@"NAMESPACE N
    {target:llvm:no-implementation}
    FUNCTION_BLOCK Hardware END_FUNCTION_BLOCK
    FUNCTION Software END_FUNCTION
    FUNCTION User
        VAR hw : Hardware; END_VAR
        Software();
        hw();
    END_FUNCTION
END_NAMESPACE");

            Assert.Equal("Warning:AxUnit.Dummies", diagnostics.Codes());
            Assert.Equal(8, diagnostics[0].Line());
        }

        [Fact]
        public void ReportsCallsThatLeaveOutAMandatoryParameter()
        {
            var (diagnostics, _) = Host.Analyze(@"NAMESPACE N
    FUNCTION F
        VAR_INPUT {mandatory} a : INT; b : INT; END_VAR
    END_FUNCTION
    FUNCTION User
        F(b := 1);
        F(a := 1);
        F(2);
    END_FUNCTION
END_NAMESPACE");

            Assert.Equal("Error:AxUnit.Mandatory", diagnostics.Codes());
            Assert.Equal(6, diagnostics[0].Line());
        }

        /// <summary>
        /// Shared fixture with a {0} slot in test method T. Matching mock candidates (FakeFn for
        /// Fn, FakeFb for Fb, Fixture.FakeM for I.M) sit beside mismatched ones: WrongFake takes
        /// BOOL, Proc returns nothing, and Other carries no TestFixture. The slot is filled with
        /// Replace, since string.Format would choke on the other braces such as {TestFixture}.
        /// </summary>
        private const string MockedCode = @"NAMESPACE Ns
    FUNCTION Fn : INT VAR_INPUT a : INT; END_VAR END_FUNCTION
    FUNCTION FakeFn : INT VAR_INPUT a : INT; END_VAR END_FUNCTION
    FUNCTION WrongFake : INT VAR_INPUT a : BOOL; END_VAR END_FUNCTION
    FUNCTION Proc VAR_INPUT a : INT; END_VAR END_FUNCTION
    FUNCTION_BLOCK Fb VAR_INPUT a : INT; END_VAR END_FUNCTION_BLOCK
    FUNCTION_BLOCK FakeFb VAR_INPUT a : INT; END_VAR END_FUNCTION_BLOCK
    INTERFACE I METHOD M : BOOL VAR_INPUT a : INT; END_VAR END_METHOD END_INTERFACE
    CLASS Other METHOD PUBLIC FakeM : BOOL VAR_INPUT a : INT; END_VAR END_METHOD END_CLASS
    {TestFixture}
    CLASS Fixture
        VAR text : STRING; END_VAR
        METHOD PUBLIC FakeM : BOOL VAR_INPUT a : INT; END_VAR END_METHOD
        {Test}
        METHOD PUBLIC T
            {0}
        END_METHOD
    END_CLASS
END_NAMESPACE";

        [Fact]
        public void ResultHoldsTheMocksOfFunctionsFunctionBlocksAndMethods()
        {
            var (diagnostics, result) = Host.Analyze(Host.MockLibrary, MockedCode.Replace("{0}", @"
            AxUnit.Mocking.Mock(mockeeFn := 'Ns.Fn', mockFn := 'NS.FAKEFN');
            AxUnit.Mocking.Mock(mockeeFn := REF(Fb), mockFn := REF(Ns.FakeFb));
            AxUnit.Mocking.Mock(mockeeFn := 'Ns.I.M', mockFn := 'Ns.Fixture.FakeM');"));

            Assert.Empty(diagnostics);
            // Each mock is rendered as mockee>mock:target@line, with the 0-based start line of the
            // call made 1-based.
            var mocks = result.Get<IEnumerable<MockInformation>>().Select(m =>
                $"{m.MockeeFnDeclaration.Name}>{m.MockFnDeclaration.Name}:{m.MockingTarget}@{m.CallLocation.StartLinePosition.Line + 1}");
            // Names come back in their declared spelling, so NS.FAKEFN resolves to Ns.FakeFn and
            // Fb to Ns.Fb. The target tells a function (Fc), a function block (Fb) and a method
            // apart.
            Assert.Equal(new[] { "Ns.Fn>Ns.FakeFn:Fc@17", "Ns.Fb>Ns.FakeFb:Fb@18", "Ns.I.M>Ns.Fixture.FakeM:Method@19" }, mocks);
            var fn = result.Get<IEnumerable<MockInformation>>().First().MockeeFnDeclaration;
            // The mockee declaration is compared by value: full name, return type, and the name
            // and type of each input.
            Assert.Equal(new AxUnitFunctionDeclaration("Ns.Fn", "INT", ("a", "INT")), fn);
        }

        /// <summary>
        /// Ns.Nothing names no POU, and text is a variable whether given plain or by REF.
        /// WrongFake's BOOL input does not fit Fn's INT. Mocking a function with a function block,
        /// or the interface method with a method of Other, is refused.
        /// </summary>
        [Theory]
        [InlineData("mockeeFn := 'Ns.Nothing', mockFn := 'Ns.FakeFn'", "Error:AxUnit.LiteralExpected")]
        [InlineData("mockeeFn := text, mockFn := 'Ns.FakeFn'", "Error:AxUnit.LiteralExpected")]
        [InlineData("mockeeFn := REF(text), mockFn := 'Ns.FakeFn'", "Error:AxUnit.LiteralExpected")]
        [InlineData("mockeeFn := 'Ns.Fn', mockFn := 'Ns.WrongFake'", "Error:AxUnit.MissingMockFunction")]
        [InlineData("mockeeFn := 'Ns.Proc', mockFn := 'Ns.FakeFb'", "Error:AxUnit.NotSupported")]
        [InlineData("mockeeFn := 'Ns.I.M', mockFn := 'Ns.Other.FakeM'", "Error:AxUnit.NotSupported")]
        public void ReportsMockCallsThatCannotWork(string arguments, string expected)
        {
            var (diagnostics, _) = Host.Analyze(Host.MockLibrary, MockedCode.Replace("{0}", $"AxUnit.Mocking.Mock({arguments});"));

            Assert.Equal(expected, diagnostics.Codes());
        }

        [Fact]
        public void WarnsWhenOnlySomeOverloadsOfTheMockeeHaveAMock()
        {
            // A second source adds the overload Fn(a, b). The one mock fits only Fn(a), so the
            // analyzer warns rather than errs and still records that mock.
            var overload = "NAMESPACE Ns FUNCTION Fn : INT VAR_INPUT a : INT; b : INT; END_VAR END_FUNCTION END_NAMESPACE";
            var (diagnostics, result) = Host.Analyze(Host.MockLibrary, overload,
                MockedCode.Replace("{0}", "AxUnit.Mocking.Mock(mockeeFn := 'Ns.Fn', mockFn := 'Ns.FakeFn');"));

            Assert.Equal("Warning:AxUnit.MissingMockFunction", diagnostics.Codes());
            Assert.Equal("Ns.FakeFn", Assert.Single(result.Get<IEnumerable<MockInformation>>()).MockFnDeclaration.Name);
        }

        [Fact]
        public void PositionalTestCasesBindToTheParametersInOrder()
        {
            // Positional arguments bind by position to count and ratio. The plain 3 fits UINT with
            // no conversion, while REAL#1.5 keeps its type REAL and is flagged for conversion to
            // the LREAL parameter.
            var (diagnostics, result) = Host.Analyze(@"{Test(3, REAL#1.5)}
FUNCTION T
    VAR_INPUT count : UINT; ratio : LREAL; END_VAR
END_FUNCTION");

            Assert.Empty(diagnostics);
            var parameters = result.Get<IEnumerable<AxUnitTestDeclaration>>().Single().Pragmas.Single().Parameters;
            Assert.Equal("count:UINT:False ratio:REAL:True",
                string.Join(" ", parameters.Select(p => $"{p.Name}:{p.ArgumentType.Name}:{p.ConvertNeeded}")));
        }

        [Fact]
        public void TestsOfTheSameNameInOtherNamespacesAreKeptApart()
        {
            // Both sources declare a test T, one global and one in N. Both are kept with their own
            // file and case, and sorting by name puts N.T first.
            var (diagnostics, result) = Host.Analyze(
                "{Test(x := 1)} FUNCTION T VAR_INPUT x : INT; END_VAR END_FUNCTION",
                "NAMESPACE N {Test(y := TRUE)} FUNCTION T VAR_INPUT y : BOOL; END_VAR END_FUNCTION END_NAMESPACE");

            Assert.Empty(diagnostics);
            Assert.Equal("N.T@test1.st:1 [y:=TRUE] | T@test0.st:1 [x:=1]", Tests(result));
        }

        [Fact]
        public void ErrorsInTheCodeHoldBackTheTestPouRulesAndMocks()
        {
            // T is made to return INT, and a second Mock call leaves out the mandatory mockeeFn.
            // Only the Mandatory error is expected: no NoReturnValue is reported, and no mock
            // information is produced, although the first Mock call is valid.
            var (diagnostics, result) = Host.Analyze(Host.MockLibrary, MockedCode.Replace("{0}",
                "AxUnit.Mocking.Mock(mockeeFn := 'Ns.Fn', mockFn := 'Ns.FakeFn'); AxUnit.Mocking.Mock(mockFn := 'Ns.FakeFn');")
                .Replace("METHOD PUBLIC T", "METHOD PUBLIC T : INT"));

            Assert.Equal("Error:AxUnit.Mandatory", diagnostics.Codes());
            Assert.Null(result.Get<IEnumerable<MockInformation>>());
            Assert.True(result.HasErrors);
        }
    }
}
