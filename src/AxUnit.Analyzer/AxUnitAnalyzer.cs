using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AxUnit.Analyzer.Rules;
using AxUnit.Analyzer.StCodeGenerator;
using AX.ST.Semantic.Analyzer;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;
using AX.ST.Semantic.Model.Declarations.Types;
using AX.ST.Semantic.Pragmas;
using AX.ST.Semantic.Tree;
using AX.Text;
using AX.Text.Analyzer;
using AX.Text.Diagnostics;

namespace AxUnit.Analyzer
{
    public class AxUnitAnalyzer : IAnalyzerWithResult, ISemanticAnalyzer
    {
        public string ResultName => "AxUnitAnalyzerResult";

        /// <summary>
        /// Entry point; order matters because the first checks decide, through m_HasErrors, whether
        /// the mocking and signature checks run at all.
        /// </summary>
        public void Analyze(AX.ST.Semantic.Compilation compilation, Action<AX.Text.Diagnostics.Diagnostic> addDiagnosticFunc)
        {
            // State is reset on every call so a second analysis does not inherit diagnostics,
            // errors or results; the callback must be stored before any ReportDiagnostic call.
            m_AddDiagnosticFunc = addDiagnosticFunc;
            m_HasErrors = false;
            m_Result = new AxUnitAnalyzerResult();

            var tree = compilation.GetSemanticTree();
            // Only top-level functions and methods of classes are considered as test candidates.
            var pouDeclarations = tree.Functions.Concat(tree.Classes.SelectMany(c => c.Methods));
            var declaredTypes = new HashSet<ITypeDeclaration>(tree.NamedTypes);

            var pousDecls = pouDeclarations as IPouDeclaration[] ?? pouDeclarations.ToArray();
            var testPous = pousDecls.Where(pou => pou.Pragmas.Any(p => m_TestPragmaPattern.IsMatch(p.Content)))
                                    .ToArray();
            ReportForTestLikePragma(pousDecls);

            var semanticLlvmDummyCalls = tree.GetRoot()
                                             .GetDescendentNodes()
                                             .OfType<ISemanticCallExpression>()
                                             .Select(c => (Type: c.Callee.Type as ICallableTypeDeclaration, c.Callee.Location))
                                             .Where(t => t.Type != null)
                                             .Where(t => t.Type.PouDeclaration.Pragmas.Any(p => m_TargetDummys.IsMatch(p.Content)));
            ReportLlvmDummyCalls(semanticLlvmDummyCalls);

            // Errors from these rules go through ReportDiagnostic, so they set m_HasErrors and
            // suppress the block below.
            MandatoryPragmaRules.Instance.Create(tree, ReportDiagnostic, m_Result).Verify();

            if (!m_HasErrors)
            {
                MockingRules.Instance.Create(tree, ReportDiagnostic, m_Result).Verify();
                ReportTestFunctionsWithReturnValue(testPous);
                ReportVariablesSections(testPous);
                ReportParametersForUnsupportedTypesAndClassSupport(declaredTypes, testPous);
            }

            // Test declarations are built even after errors; HasErrors is assigned afterwards so
            // errors raised while building them are counted too.
            IReadOnlyCollection<AxUnitTestDeclaration> axUnitTests = CreateTestDeclarations(testPous);
            m_Result.SetValue<IEnumerable<AxUnitTestDeclaration>>(axUnitTests);
            m_Result.HasErrors = m_HasErrors;
        }

        private void ReportForTestLikePragma(IPouDeclaration[] pouDeclarations)
        {
            var invalidPragmas = pouDeclarations.SelectMany(pouDecl => pouDecl.Pragmas.Where(p => !m_TestPragmaPattern.IsMatch(p.Content) && m_TestLikePragmaPattern.IsMatch(p.Content)));
            foreach (IPragma invalidPragma in invalidPragmas)
            {
                ReportDiagnostic(invalidPragma.Location, "The test pragma declaration is incorrect. " +
                                                         "The general test pragma structure is like `{Test (variable1 := 1, variable2 := 1)}`",
                        DiagnosticSeverity.Warning, "AxUnit.InvalidPragma");
            }
        }

        public void Register(AX.Text.Analyzer.IServiceRegistry iocc)
        {
        }

        public object AnalyzerResult()
        {
            return m_Result;
        }

        private IEnumerable<TestData> GetTestData(IEnumerable<IPouDeclaration> tPous)
        {
            foreach (var function in tPous)
            {
                var matches = function.Pragmas
                                      .Select(p => (Pragma: p, Match: m_TestPragmaPattern.Match(p.Content)));

                foreach ((IPragma pragma, Match match) in matches)
                {
                    if (!match.Success)
                        continue;

                    IEnumerable<string> functionParameter =
                        function.Variables.Where(v => v.Section == Section.VarInput)
                                .Select(v => v.Name + ":" + v.Type.Name)
                                .ToList();
                    // The greedy parameters group swallows the closing parenthesis, and a trailing
                    // brace if present. For "Test(a := 1)" it captures "a := 1)", and trimming
                    // gives "a := 1".
                    string pragmaParameters = match.Groups["parameters"].Value
                                                   .TrimEnd()
                                                   .TrimEnd(')', '}');
                    // For "Test(a := 1)" the content is "(a := 1)"; for a bare "Test" both groups
                    // are empty strings.
                    string pragmaContent = match.Groups["content"].Value
                                                .TrimEnd()
                                                .TrimEnd('}');

                    var newTest = new TestData(function.Name,
                        function.ContainingScope.FullyQualifiedNameExcludingInternals,
                        functionParameter,
                        pragmaParameters,
                        pragma.Location,
                        function.ChildNodes.First().Location,
                        pragmaContent
                    );

                    yield return newTest;
                }
            }
        }

        private void ReportTestFunctionsWithReturnValue(IEnumerable<IPouDeclaration> testPous)
        {
            // A non-null ReturnTypeAccess means a return type is declared; the error points at the
            // type name.
            foreach (IPouDeclaration function in testPous)
                if (function.ReturnTypeAccess != null)
                    ReportDiagnostic(function.ReturnTypeAccess.TypeSymbol.Location,
                        "A test function must not have a return value.",
                        DiagnosticSeverity.Error, "AxUnit.NoReturnValue");
        }

        private void ReportLlvmDummyCalls(IEnumerable<(ICallableTypeDeclaration Type, Location Location)> semanticLlvmDummyCalls)
        {
            // One warning per call site, so a dummy POU called three times produces three
            // warnings.
            foreach ((ICallableTypeDeclaration callableType, Location location) in semanticLlvmDummyCalls)
            {
                ReportDiagnostic(location,
                        $"The call to the {callableType.Type.Kind} '{callableType.FullyQualifiedName}' needs to be mocked during testing. " +
                        $"Otherwise, default values will be used if you are not testing directly on a plc.",
                        DiagnosticSeverity.Warning, "AxUnit.Dummies");
            }
        }

        private void ReportDiagnostic(Location location, string message, DiagnosticSeverity severity,
            string diagnosticCode)
        {
            // Any error, from any check or from the re-parse, marks the whole run as failed.
            if (severity == DiagnosticSeverity.Error) m_HasErrors = true;
            m_AddDiagnosticFunc.Invoke(new AX.Text.Diagnostics.Diagnostic(location, message, severity, diagnosticCode, null));
        }

        private IReadOnlyCollection<AxUnitTestDeclaration> CreateTestDeclarations(IEnumerable<IPouDeclaration> testPous)
        {
            var axUnitTests = Array.Empty<AxUnitTestDeclaration>();
            var testList = GetTestData(testPous).ToArray();
            if (testList.Length == 0) return axUnitTests;

            CheckAndReportPragmaSyntax(testList);

            // invoke semantic analyzer to check correctness of all parameters
            (ISemanticTree semanticTree, IDictionary<string, ITestData> originalTestData) =
                CreateUnitTestSemantics(testList);

            if (semanticTree == null) return axUnitTests;

            var axUnitTestDecls = new Dictionary<Location, AxUnitTestDeclaration>();
            // Generated caller functions are recognised by their name prefix, case-insensitively.
            // Each is expected to hold a single call: SingleOrDefault yields null for none and
            // throws for more than one.
            IEnumerable<IFunctionDeclaration> axUnitTestCallers =
                semanticTree.Functions.Where(pou => pou.FullyQualifiedName.StartsWith("AxUnit_TestCaller", StringComparison.OrdinalIgnoreCase));
            IEnumerable<ISemanticCallExpression> axUnitTestCalls = axUnitTestCallers.Select(ExtractSemanticCallExpression);
            IEnumerable<IGrouping<ISemanticExpression, ISemanticCallExpression>> unitTestsGroupByCallee =
                axUnitTestCalls.GroupBy(call => call.Callee);

            foreach (IGrouping<ISemanticExpression, ISemanticCallExpression> grouping in unitTestsGroupByCallee)
            {
                // all test cases for particular callee
                foreach (ISemanticCallExpression callExpression in grouping)
                {
                    ITestData testData = originalTestData[callExpression.Location.GetLineSpan().Filename];
                    var testFunction = testData.FunctionLocation as SourceLocation;
                    int lineNumber = testFunction.GetLineSpan().StartLinePosition.Line + 1;
                    string fileName = testFunction.SourceText.Filename;

                    if (!axUnitTestDecls.TryGetValue(testFunction, out AxUnitTestDeclaration axUnitTest))
                    {
                        string fullyQualifiedName = callExpression.Callee.Type.FullyQualifiedName;

                        axUnitTest = new AxUnitTestDeclaration(fullyQualifiedName, fileName, lineNumber);
                        axUnitTestDecls[testFunction] = axUnitTest;
                    }

                    // Argument names are matched case-insensitively against formal parameter
                    // names.
                    var actualParameters = GetArgumentsFromCallExpression(callExpression).ToDictionary(t => t.Parameter.Name, StringComparer.OrdinalIgnoreCase);
                    var type = callExpression.Callee.Type as ICallableTypeDeclaration;
                    IReadOnlyList<IVariableDeclaration> formalParameters = type.Parameters;

                    // A test case with a missing or non-constant argument is dropped after
                    // reporting, but the remaining test cases of the same function are still
                    // processed.
                    if (!VerifyAllParameters(formalParameters, actualParameters, testData.PragmaLocation))
                        continue;

                    var axUnitPragmaParameters = formalParameters.Select(p => {
                        ISemanticConstantExpression parameterValue = (ISemanticConstantExpression) actualParameters[p.Name].Argument;
                        ITypeDeclaration parameterType = p.Type;
                        return new AxUnitParameterDeclaration(p.Name, parameterValue, parameterType);
                    });

                    var axUnitPragma = new AxUnitPragma(axUnitPragmaParameters);
                    if (axUnitTest.Pragmas.Contains(axUnitPragma))
                    {
                        ReportDiagnostic(testData.PragmaLocation, "Test is already defined with the same parameter", DiagnosticSeverity.Error, "AxUnit.RedefinedTest");
                        continue;
                    }
                    axUnitTest.Pragmas.Add(axUnitPragma);
                }
            }
            return axUnitTestDecls.Values;
        }

        private void CheckAndReportPragmaSyntax(IEnumerable<TestData> testList)
        {
            foreach (TestData testData in testList)
            {
                if (string.IsNullOrEmpty(testData.PragmaContent)) continue;

                if (testData.PragmaContent.EndsWith(")"))
                {
                    continue;
                }

                ReportDiagnostic(testData.PragmaLocation, "Missing close parenthesis `)` in the pragma declaration",
                    DiagnosticSeverity.Error, "AxUnit.InvalidPragma");
            }
        }

        /// <summary>
        /// Reports once per distinct disallowed section per test function, at the function's name,
        /// so two variables in the same disallowed section give one error.
        /// </summary>
        private void ReportVariablesSections(IEnumerable<IPouDeclaration> testPous)
        {
            foreach (IPouDeclaration function in testPous)
            {
                var notAllowedVarSections = function.Variables
                                                    .Select(v => v.Section)
                                                    .Where(s => !IsForTestCaseAllowedVarSection(s))
                                                    .Distinct();

                foreach (Section section in notAllowedVarSections)
                {
                    ReportDiagnostic(function.Symbol.Location,
                            $"Test function contains not supported variables section '{section}'",
                            DiagnosticSeverity.Error, "AxUnit.SectionNotSupported");
                }
            }
        }

        /// <summary>
        /// Anything outside these five sections is rejected for a test function.
        /// </summary>
        private static bool IsForTestCaseAllowedVarSection(Section s)
        {
            return s is Section.VarInput or Section.Var or Section.VarInOut or Section.VarExternal
                or Section.VarExternalConstant;
        }

        private void ReportParametersForUnsupportedTypesAndClassSupport(HashSet<ITypeDeclaration> userDefinedTypes,
            IEnumerable<IPouDeclaration> testPous)
        {
            foreach (IPouDeclaration function in testPous)
            {
                foreach (IVariableDeclaration parameter in function.Variables.Where(v => v.Section == Section.VarInput))
                {
                    if (userDefinedTypes.Contains(parameter.Type))
                        ReportDiagnostic(parameter.Location, $"Data type '{parameter.Type.Kind}' of parameter '{parameter.Name}' is not supported as a test parameter",
                            DiagnosticSeverity.Error, "AxUnit.DatatypeNotSupported");
                }

                if (function.Kind == DeclarationKind.Method)
                {
                    if (function.AccessModifier != AccessModifier.Public)
                    {
                        ReportDiagnostic(function.Location, "Only public method is supported for test pragma", DiagnosticSeverity.Error, "AxUnit.OnlyPublicMethods");
                    }
                }

                if (function.Kind == DeclarationKind.Method)
                {
                    var containingClass = function.ContainingScope as IDeclaration;
                    if (containingClass.Pragmas.All(p => !p.Content.Equals("TestFixture", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        ReportDiagnostic(containingClass.Symbol.Location, "'{TestFixture}' pragma is required for the class to support the test method '" + function.Name + "'",
                            DiagnosticSeverity.Error, "AxUnit.TestFixturePragma");
                    }
                }
            }
        }

        private static ISemanticCallExpression ExtractSemanticCallExpression(IFunctionDeclaration testFunctionCaller)
        {
            return ExtractSemanticCallExpressions(testFunctionCaller).SingleOrDefault();
        }

        private static IEnumerable<ISemanticCallExpression> ExtractSemanticCallExpressions(
            IFunctionDeclaration testFunctionCaller)
        {
            // Flattening collects every node of the caller, so nested calls are counted as well.
            IEnumerable<ISemanticNode> flattenedTree = testFunctionCaller.Flatten();
            return flattenedTree.OfType<ISemanticCallExpression>();
        }

        private bool VerifyAllParameters(
            IReadOnlyList<IVariableDeclaration> formalParameters,
            IDictionary<string, ISemanticParameterAssignment> actualParameters, Location reportingLocation)
        {
            bool isValid = true;
            foreach (IVariableDeclaration formalParameter in formalParameters)
            {
                if (!actualParameters.TryGetValue(formalParameter.Name, out var parameterArgument))
                {
                    ReportDiagnostic(reportingLocation,
                        $"Parameter '{formalParameter.Name}' is not defined in test pragma", DiagnosticSeverity.Error,
                        "AxUnit.PragmaNotDefined");
                    isValid = false;
                }
                else if (!(parameterArgument.Argument is ISemanticConstantExpression))
                {
                    ReportDiagnostic(reportingLocation, "Only constant values are allowed.",
                        DiagnosticSeverity.Error,
                        "AxUnit.NotConstant");
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Returns the assignments of the call's parameter list, or an empty sequence when the call
        /// has none; Single throws if more than one list is present.
        /// </summary>
        private static IEnumerable<ISemanticParameterAssignment> GetArgumentsFromCallExpression(
            ISemanticCallExpression callExpression)
        {
            IEnumerable<ISemanticNode> callChildNodes = callExpression.ChildNodes;
            IEnumerable<ISemanticNode> filteredChildNodes = callChildNodes.Where(cn => cn is ISemanticParameterList);
            if (filteredChildNodes.Any())
            {
                var actualParameterList = filteredChildNodes.Single() as ISemanticParameterList;
                return actualParameterList;
            }
            else
                return Enumerable.Empty<ISemanticParameterAssignment>();
        }

        private (ISemanticTree SemanticTree, IDictionary<string, ITestData> originalTestData) CreateUnitTestSemantics(
            IEnumerable<TestData> testList)
        {
            AxUnitSourceCollection axUnitTestSources = TestsourceGenerator.GenerateTestSources(testList);

            IList<StringText> parserInput = new List<StringText>()
            {
                new StringText(axUnitTestSources.ConfigSection.SourceContent, "mem://configuration"),
                new StringText(axUnitTestSources.FunctionDeclaration.SourceContent, "mem://declarations")
            };

            // We want to keep the original pragma data for various reasons such as reporting diagnostics tied to the original
            // source of the function.
            IDictionary<string, ITestData> originalTestDataMap = new Dictionary<string, ITestData>();

            var grouped = axUnitTestSources.TestCalls.GroupBy(tc => tc.TestDataRef.FunctionLocation);
            foreach (var group in grouped)
            {
                foreach (var testcall in group)
                {
                    var filename = $"testcall://{parserInput.Count}";
                    var originalTestData = testcall.TestDataRef;
                    originalTestDataMap[filename] = originalTestData;
                    parserInput.Add(new StringText(testcall.SourceContent, filename));
                }
            }

            ISemanticTree tree = Parser.Parse(parserInput, diagnostic => {
                var file = diagnostic.Location.GetLineSpan().Filename;
                if (!originalTestDataMap.ContainsKey(file))
                    return;

                ITestData sourceData = originalTestDataMap[file];
                ReportDiagnostic(sourceData.PragmaLocation, diagnostic.Message, diagnostic.Severity, diagnostic.DiagnosticCode);
            });

            return (tree, originalTestDataMap);
        }

        /// <summary>
        /// Loose match: optional whitespace, optional "{", then "test" anywhere at the start,
        /// ignoring case.
        /// </summary>
        private readonly Regex m_TestLikePragmaPattern = new Regex(@"^\s*{?test\s*", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Strict match: "test", an optional parenthesized section, and an optional closing brace,
        /// which must end the content.
        /// </summary>
        private readonly Regex m_TestPragmaPattern = new Regex(@"^\s*{?test\s*(?<content>\((?<parameters>.*)\)?)?\s*}?$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches content starting with "target:", then "llvm:" or "mc7plus:", then
        /// "no-implementation"; text after that is not checked.
        /// </summary>
        private readonly Regex m_TargetDummys = new Regex(@"(^target:)(?<target>llvm:|mc7plus:)(no-implementation)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reassigned by each Analyze call; AnalyzerResult returns null until Analyze has run.
        /// </summary>
        private AxUnitAnalyzerResult m_Result;
        private bool m_HasErrors;
        private Action<AX.Text.Diagnostics.Diagnostic> m_AddDiagnosticFunc;
    }
}
