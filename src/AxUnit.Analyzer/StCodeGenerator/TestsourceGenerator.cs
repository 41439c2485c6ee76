/*
 * Turns test data into ST sources that are compiled together with the code under test.
 * GenerateTestSources produces a configuration plus an empty program, then one stub FUNCTION per
 * distinct namespace, name and input list, then one caller FUNCTION per test data. Each caller
 * invokes the test function with its case parameters. Namespaced names are wrapped in nested
 * NAMESPACE blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AxUnit.Analyzer.StCodeGenerator
{
    internal class TestsourceGenerator
    {
        /// <summary>
        /// Enumerated separately by the declaration and caller generators.
        /// </summary>
        private IEnumerable<ITestData> m_TestData;

        private TestsourceGenerator(IEnumerable<ITestData> testData)
        {
            if (testData == null) throw new System.ArgumentNullException(nameof(testData));
            m_TestData = testData;
        }

        public static AxUnitSourceCollection GenerateTestSources(IEnumerable<ITestData> testData)
        {
            var generator = new TestsourceGenerator(testData);
            // Arguments are evaluated left to right: configuration first, then declarations, then
            // callers.
            return new AxUnitSourceCollection(generator.AppendConfigAndProgramSection(), generator.AppendFunctionDeclarations(), generator.AppendTestCaller());
        }

        private List<AxUnitTestSource> AppendTestCaller()
        {
            var res = new List<AxUnitTestSource>();
            // The counter restarts for each function name. Two entries for Foo give
            // AxUnit_TestCaller_Foo_0 and AxUnit_TestCaller_Foo_1. Grouping ignores the namespace,
            // so same-named functions in different namespaces share one counter.
            foreach ( var testDataGroup in m_TestData.GroupBy(td => td.FunctionName) )
            {
                var i = 0;
                foreach ( var testData in testDataGroup )
                {
                    var sourceName = $"AxUnit_TestCaller_{testDataGroup.Key}_{i}";
                    var fileName = sourceName + ".st";
                    var content = string.Empty;

                    if (!string.IsNullOrEmpty(testData.NamespaceName))
                    {
                        content = GenerateTestCall($"{testData.NamespaceName}.{testData.FunctionName}", testData.TestCaseParameter);
                    }
                    else
                    {
                        // A null function name becomes an empty call target.
                        content = GenerateTestCall($"{testData.FunctionName ?? ""}", testData.TestCaseParameter);
                    }

                    // AppendTestCall receives the ".st" name as the source name and the base name
                    // as the generated function's name.
                    res.Add(AppendTestCall(fileName, sourceName, content, testData));
                    i++;
                }
            }
            return res;
        }

        private AxUnitTestSource AppendTestCall(string sourceName, string functionName, string content, ITestData originalTestData)
        {
            var stb = new StringBuilder();
            // Callers take no inputs, and their body is the single call statement.
            GenerateFunction(stb, functionName, new List<string>(), content);
            return new AxUnitTestSource(sourceName, stb.ToString(), originalTestData);
        }

        private void OpenNamespace(StringBuilder stb, string namespaceName)
        {
            stb.AppendLine($"NAMESPACE {namespaceName}");
        }

        private void CloseNamespace(StringBuilder stb)
        {
            stb.AppendLine("END_NAMESPACE");
        }

        /// <summary>
        /// An empty namespace writes the content unwrapped. "A.B" becomes NAMESPACE A, NAMESPACE B,
        /// the content, then END_NAMESPACE twice.
        /// </summary>
        private void EncapsulateContentInNamespace(StringBuilder stb, Action functionContentWriter, string fullyQualifiedNamespace)
        {
            if (string.IsNullOrEmpty(fullyQualifiedNamespace))
            {
                functionContentWriter();
            }
            else
            {
                var namespaceComponents = fullyQualifiedNamespace.Split('.');
                EncapsulateContentInNamespace(stb, functionContentWriter, namespaceComponents);
            }
        }

        private void EncapsulateContentInNamespace(StringBuilder stb, Action writer, string[] nestedNamespaces)
        {
            foreach ( var item in nestedNamespaces )
            {
                OpenNamespace(stb, item);
            }

            writer();

            foreach ( var item in nestedNamespaces )
            {
                CloseNamespace(stb);
            }
        }

        private AxUnitTestSource AppendFunctionDeclarations()
        {
            var stb = new StringBuilder();
            // The key is the optional "namespace." prefix, then the name, then the input entries
            // joined without a separator. Test data sharing a key yields one stub, built from the
            // group's first entry.
            var functionDefinitions = m_TestData.GroupBy(td => {
                var namespaceName = string.Empty;
                if (!string.IsNullOrEmpty(td.NamespaceName))
                    namespaceName = td.NamespaceName + ".";
                return namespaceName + td.FunctionName + string.Concat(td.InputParameterList);
            });

            foreach ( var functionDefinition in functionDefinitions )
            {
                // The lambda writes into the shared builder, so all stubs end up in one source.
                EncapsulateContentInNamespace(stb, () => GenerateFunctionDeclaration(stb, functionDefinition.First().FunctionName, functionDefinition.First().InputParameterList), functionDefinition.First().NamespaceName);
            }
            return new AxUnitTestSource("functionDummy.st", stb.ToString());
        }

        internal AxUnitTestSource AppendConfigAndProgramSection()
        {
            // The configuration declares instance P1 of the empty program.
            var configName = "TestCodeST";
            var programName = "DummyProgram";
            var stb = new StringBuilder();

            GenerateConfigSection(stb, configName, programName);

            GenerateProgramSection(stb, programName);

            return new AxUnitTestSource("config.st", stb.ToString());
        }

        internal void GenerateFunctionDeclaration(StringBuilder stb, string functionName, IEnumerable<string> inputParameter)
        {
            // The stub's body is the empty statement ";".
            GenerateFunction(stb, functionName, inputParameter, ";");
        }

        private string GenerateTestCall(string functionName, string testcaseParameter)
        {
            // For function "Ns.Foo" and parameter text "x" this yields "Ns.Foo(x);".
            return $"{functionName}({testcaseParameter});";
        }

        private void GenerateFunction(StringBuilder stb, string functionName, IEnumerable<string> inputParameter, string content = ";")
        {
            stb.AppendLine($"FUNCTION {functionName}");
            // Guarded because Aggregate without a seed throws on an empty sequence. It also omits
            // an empty VAR_INPUT block.
            if (inputParameter.Count() > 0)
            {
                stb.AppendLine("VAR_INPUT");
                // ["a : INT", "b : BOOL"] becomes "a : INT;" and "b : BOOL;" on separate lines.
                stb.AppendLine(inputParameter.Select(x => x + ";").Aggregate((a, b) => a + Environment.NewLine + b));
                stb.AppendLine("END_VAR");
            }
            stb.AppendLine(content);
            stb.AppendLine("END_FUNCTION");
        }

        private void GenerateConfigSection(StringBuilder builder, string configName, string programName)
        {
            builder.AppendLine($"CONFIGURATION {configName}");
            builder.AppendLine($"PROGRAM P1 : {programName};");
            builder.AppendLine($"END_CONFIGURATION");
        }

        private void GenerateProgramSection(StringBuilder builder, string programName)
        {
            // Blank line separating the program from the configuration when both share one
            // builder.
            builder.AppendLine("");
            builder.AppendLine($"PROGRAM {programName}");
            builder.AppendLine(";");
            builder.AppendLine($"END_PROGRAM");
        }
    }
}
