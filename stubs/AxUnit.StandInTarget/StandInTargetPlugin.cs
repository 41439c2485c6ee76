// Stand-in for the maker's target plug-ins (one downloads the tests to a PLC, one runs them on an LLVM runtime),
// which can't be had here. It runs nothing: it passes on what the package's TestProgram.ll or TestProgram.bin
// resource says a target reported. That resource is plain text, one line each, fields separated by ';':
//   <test case ID>;passed
//   <test case ID>;failed[;<file>;<line>;<column>;<message>;<expected/actual>]...   five fields a failed assert
//   <test case ID>;ignored
//   <test case ID>;internal-error
//   hit;<trace point ID>                                                            a coverage trace point that was hit
// Empty lines and lines starting with '#' are skipped. A test case that no line names did not run.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AxUnit.Runner.Cli.Itf;
using AxUnit.Runner.Core;
using AxUnit.Runner.Core.FileReader;
using AxUnit.Runner.Core.Results.TestingResult;
using AxUnit.Runner.Core.Runner;

namespace AxUnit.StandInTarget
{
    public class StandInTargetPlugin : IPlugin
    {
        private static readonly string[] ProgramResources = { "TestProgram.ll", "TestProgram.bin" };

        public bool IsResponsible(IResourceProvider directory) => ProgramResources.Any(directory.ContainsResource);

        public IExecutingEngine Create(IEnumerable<(string Parameter, List<string> Value)> parameter, IResourceProvider resourceProvider)
        {
            // keyed by the long name less one dash, so that PluginUtils names it '--input'
            var parameters = parameter.ToDictionary(p => p.Parameter.Split('|')[1].Substring(1), p => p.Value.FirstOrDefault());
            PluginUtils.VerifyParameter(new List<(string, bool)> { ("-input", true) }, parameters);

            var program = resourceProvider.ReadResource(ProgramResources.First(resourceProvider.ContainsResource), s => new StreamReader(s).ReadToEnd());
            return new StandInEngine(parameters["-input"], parameters.GetValueOrDefault("-output"), program);
        }

        public List<CliOption> GetPossibleCliOptions() => new List<CliOption>();
    }

    public class StandInEngine : IExecutingEngine
    {
        public StandInEngine(string binaryDirectory, string outputDirectory, string program)
        {
            BinaryDirectory = binaryDirectory;
            OutputDirectory = outputDirectory;
            Lines = program.Split('\n')
                .Select(l => l.Trim().Split(';'))
                .Where(f => f[0] != string.Empty && !f[0].StartsWith('#'))
                .ToList();
        }

        public string Name => "AxUnit stand-in target";
        public string BinaryDirectory { get; }
        public string OutputDirectory { get; }
        private List<string[]> Lines { get; }

        public TestCaseResult RunTestCase(int id)
        {
            var line = Lines.FirstOrDefault(f => f[0] == id.ToString());
            if (line == null)
            {
                return new TestCaseResult { Id = id };
            }

            return new TestCaseResult
            {
                Id = id,
                TestStatus = line[1] switch
                {
                    "passed" => TestCaseStatus.Passed,
                    "failed" => TestCaseStatus.Failed,
                    "ignored" => TestCaseStatus.Skipped,
                    "internal-error" => TestCaseStatus.InternalError,
                    _ => throw new InvalidDataException($"Unknown outcome '{line[1]}' of test case {id}")
                },
                FailedAsserts = line.Skip(2).Chunk(5)
                    .Select(a => (new AssertLocation(a[0], int.Parse(a[1]), int.Parse(a[2])), a[3], string.Empty, a[4]))
                    .ToList()
            };
        }

        public ISet<int> GetCoveredTracePoints() => Lines.Where(f => f[0] == "hit").Select(f => int.Parse(f[1])).ToHashSet();
    }
}
