/*
 * Runs AxUnit.Runner's Program.Main in process with captured console output. It checks exit codes,
 * console text, JSON and the XML result file against small .app packages built in a temporary
 * directory. Each package is a zip with TestCasesMeta.xml, a TestProgram.ll that
 * StandInTargetPlugin reads as the reported results, and an optional CoverageMeta.xml. xUnit
 * creates a new instance per test, so each test gets its own directory, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using AxUnit.Runner;
using AxUnit.Runner.Cli.Itf;
using Xunit;

// Program.Main writes to the process' console: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AxUnit.Tests.Runner
{
    public sealed class RunnerTests : IDisposable
    {
        /// <summary>
        /// Five cases. 1 and 2 share the name Calc.Add and differ only by Parameter, and only case
        /// 1 carries a source and an assert location, which the meta-only JSON is checked for.
        /// </summary>
        const string TestCases = @"<TestCases>
  <TestCase ID=""1"" Name=""Calc.Add"" Parameter=""a:=1"" File=""t.st"" Line=""3""><Assert File=""t.st"" Line=""5"" Column=""9"" /></TestCase>
  <TestCase ID=""2"" Name=""Calc.Add"" Parameter=""a:=2"" />
  <TestCase ID=""3"" Name=""Calc.Sub"" />
  <TestCase ID=""4"" Name=""Calc.Mul"" />
  <TestCase ID=""5"" Name=""Calc.Div"" />
</TestCases>";
        /// <summary>
        /// Case 1 passes, case 2 fails with one assert of five fields (file, line, column, message,
        /// expected/actual), 3 is ignored and 4 is an internal error. Case 5 has no line and so did
        /// not run, and trace point 1 is hit.
        /// </summary>
        const string Program = "1;passed\n2;failed;t.st;5;9;Add is wrong;expected 3, actual 4\n3;ignored\n4;internal-error\nhit;1\n";

        /// <summary>
        /// Directory.CreateTempSubdirectory gives each instance a fresh directory with the prefix
        /// axunit.
        /// </summary>
        readonly string m_Dir = Directory.CreateTempSubdirectory("axunit").FullName;

        public void Dispose() => Directory.Delete(m_Dir, true);

        /// <summary>
        /// Writes a zip named name into the test directory with one entry per non-null resource, so
        /// null for program or coverage leaves that entry out. It returns the directory, which is
        /// what -i takes. Each writer is disposed before the next entry is created, since Create
        /// mode allows one open entry at a time. The archive is disposed on return, before the
        /// runner reads it.
        /// </summary>
        string Package(string testCases = TestCases, string program = Program, string coverage = null, string name = "calc.app")
        {
            var resources = new Dictionary<string, string> { ["TestCasesMeta.xml"] = testCases, ["TestProgram.ll"] = program, ["CoverageMeta.xml"] = coverage };
            using var zip = ZipFile.Open(Path.Combine(m_Dir, name), ZipArchiveMode.Create);
            foreach (var (resource, text) in resources.Where(r => r.Value != null))
            {
                using var writer = new StreamWriter(zip.CreateEntry(resource).Open());
                writer.Write(text);
            }
            return m_Dir;
        }

        /// <summary>
        /// Swaps Console.Out and Console.Error for string writers while Main runs and restores them
        /// in finally, even if Main throws. This shared console state is why parallel test runs are
        /// switched off.
        /// </summary>
        static (int Code, string Out, string Error) Run(params string[] args)
        {
            var (stdOut, stdErr) = (Console.Out, Console.Error);
            var (output, error) = (new StringWriter(), new StringWriter());
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return (AxUnit.Runner.Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(stdOut);
                Console.SetError(stdErr);
            }
        }

        [Fact]
        public void HelpListsTheOptionsShownInHelp()
        {
            var (code, output, _) = Run("--help");
            Assert.Equal(0, code);
            // --write-pid, used further down, and --log must not appear in the help.
            Assert.All(new[] { "-i|--input", "-o|--output", "--only-meta", "--nologo", "-m|--machine-readable", "-p|--playlist-file" }, o => Assert.Contains(o, output));
            Assert.DoesNotContain("--write-pid", output);
            Assert.DoesNotContain("--log", output);
        }

        [Fact]
        public void BannerComesFirstUnlessNoLogo()
        {
            // The versioned banner heads the output and --nologo suppresses it. The other tests
            // pass --nologo so the banner stays out of the text they parse.
            Assert.StartsWith("AxUnit Runner 1.5.0", Run("--help").Out);
            Assert.DoesNotContain("AxUnit Runner 1.5.0", Run("--nologo", "--help").Out);
        }

        [Fact]
        public void MissingInputDirectoryIsAnInvalidArgument()
        {
            // A nonexistent input directory gives exit code -1 and a hint to build first.
            var (code, _, error) = Run("-i", Path.Combine(m_Dir, "missing"));
            Assert.Equal(-1, code);
            Assert.Contains("Please run 'apax build' before the test.", error);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void ExactlyOnePackageIsExpected(int packages)
        {
            // With no .app file, or with two, the runner refuses with -2.
            for (var i = 0; i < packages; i++)
            {
                Package(name: $"{i}.app");
            }
            var (code, _, error) = Run("-i", m_Dir);
            Assert.Equal(-2, code);
            Assert.Contains("Expect exactly one *.app file", error);
        }

        [Fact]
        public void PackageWithoutTargetProgramHasNoResponsiblePlugin()
        {
            // StandInTargetPlugin claims a package only if it holds TestProgram.ll or
            // TestProgram.bin. Without it no plug-in is responsible, which gives -3.
            var (code, _, error) = Run("-i", Package(program: null));
            Assert.Equal(-3, code);
            Assert.Contains("Could not find responsible Plugin!", error);
        }

        [Fact]
        public void OnlyMetaListsTheTestCasesWithoutRunningThem()
        {
            // --only-meta lists the cases, a parameterised one as Name(parameters), and stops
            // before any run.
            var (code, output, _) = Run("--nologo", "-i", Package(), "--only-meta");
            Assert.Equal(0, code);
            Assert.Contains("Discovered 5 test cases:", output);
            Assert.Contains("- Calc.Add(a:=1)", output);
            Assert.DoesNotContain("Run started", output);

            // The second call reuses the package already in m_Dir. With -m the JSON is the single
            // output line starting with '{'.
            var json = JsonDocument.Parse(Run("--nologo", "-i", m_Dir, "--only-meta", "-m").Out.Split('\n').Single(l => l.StartsWith('{')));
            var first = json.RootElement.GetProperty("testCases")[0];
            Assert.Equal("t.st", first.GetProperty("sourceLocation").GetProperty("path").GetString());
            Assert.Equal(5, first.GetProperty("assertLocations")[0].GetProperty("StartLine").GetInt32());
        }

        [Fact]
        public void RunReportsEachTestCaseAndExitsWithTheFailedCount()
        {
            // Of the five cases, 1, 2 and 4 count as executed, 3 as ignored, and 5, which the
            // program never names, as skipped. Exit code 2 is the failed count, so case 4's
            // internal error counts beside case 2. Without -o the results show <not set>, and
            // without CoverageMeta.xml there is no coverage section.
            var (code, output, _) = Run("--nologo", "-i", Package());
            Assert.Equal(2, code);
            Assert.Contains("Program ended with 2 failed tests", output);
            Assert.Contains("Used engine: AxUnit stand-in target", output);
            Assert.Contains("binaries: " + m_Dir, output);
            Assert.Contains("results:  <not set>", output);
            Assert.Contains("-> current step: Run tests", output);
            Assert.Contains("[Failed]: a:=2", output);
            Assert.Contains("\tAdd is wrong", output);
            Assert.Contains("at t.st:5:9", output);
            Assert.Contains("Overall result [failed]", output);
            Assert.Contains("Tests total:   5", output);
            Assert.Contains("Test executed: 3", output);
            Assert.Contains(" skipped: 1", output);
            Assert.Contains(" ignored: 1", output);
            Assert.DoesNotContain("Code Coverage", output);
        }

        [Fact]
        public void MachineReadableRunPrintsTheResultsAsJson()
        {
            // Statuses follow the meta order: the unnamed case 5 is not-run, and the assert's
            // fifth field becomes expectedActual.
            var output = Run("--nologo", "-i", Package(), "-m").Out;
            var results = JsonDocument.Parse(output.Trim()).RootElement.GetProperty("testResults").EnumerateArray().ToList();
            Assert.Equal(new[] { "passed", "failed", "ignored", "internal-error", "not-run" }, results.Select(r => r.GetProperty("status").GetString()));
            Assert.Equal("expected 3, actual 4", results[1].GetProperty("failedAsserts")[0].GetProperty("expectedActual").GetString());
        }

        [Fact]
        public void CoverageIsReportedPerFunction()
        {
            // Only trace point 1 is hit, so Calc.Add covers 1 of its 2 blocks, which is 50%. The
            // function named TestProgram is kept out of the report.
            var coverage = @"<Coverage><Function Name=""Calc.Add""><TracePoint ID=""1"" /><TracePoint ID=""2"" /></Function><Function Name=""TestProgram""><TracePoint ID=""3"" /></Function></Coverage>";
            var output = Run("--nologo", "-i", Package(coverage: coverage)).Out;
            Assert.Contains(" Code Coverage", output);
            Assert.Contains("Calc.Add:" + Environment.NewLine + " Covered [1/2 blocks]:  50%", output);
            Assert.DoesNotContain("TestProgram:", output);
        }

        [Fact]
        public void OutputDirectoryIsCreatedAndItsResultFileReplaced()
        {
            // -o points two levels below a directory that does not exist yet.
            var results = Path.Combine(m_Dir, "out", "deeper");
            Run("--nologo", "-i", Package(), "-o", results);
            // Padding makes the first file longer than the second run writes. XDocument.Load then
            // succeeds only if the second run replaces the file rather than writing over its
            // start.
            File.AppendAllText(Path.Combine(results, "TestResult.xml"), new string(' ', 5000) + "<junk/>");
            Run("--nologo", "-i", m_Dir, "-o", results);

            var suites = XDocument.Load(Path.Combine(results, "TestResult.xml")).Root;
            // The XML counts one failure, case 2, although the exit code was 2, and two cases
            // carry a skipped element.
            Assert.Equal("1", suites.Attribute("failures").Value);
            Assert.Equal("Add is wrong", suites.Descendants("failure").Single().Attribute("message").Value);
            Assert.Equal(2, suites.Descendants("skipped").Count());
        }

        [Fact]
        public void PlaylistRunsOnlyTheTestsItNames()
        {
            var playlist = Path.Combine(m_Dir, "playlist.txt");
            // calc.sub in lower case still selects Calc.Sub, case 3, which the program marks
            // ignored. The other four are skipped and none execute, so the exit code is 0.
            File.WriteAllText(playlist, "calc.sub\n");
            var (code, output, _) = Run("--nologo", "-i", Package(), "-p", playlist);
            Assert.Equal(0, code);
            Assert.Contains("Test executed: 0", output);
            Assert.Contains(" skipped: 4", output);
            Assert.Contains(" ignored: 1", output);
        }

        [Fact]
        public void WritePidWritesTheProcessId()
        {
            var pidFile = Path.Combine(m_Dir, "runner.pid");
            // The option works although help hides it. Main runs in this process, so the written
            // id is the test process id.
            Run("--nologo", "-i", Package(), "--write-pid", pidFile);
            Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(pidFile));
        }

        [Fact]
        public void PackageWithoutTestCasesEndsWithZero()
        {
            // An empty TestCases element ends the run with code 0 and a notice.
            var (code, output, _) = Run("--nologo", "-i", Package(testCases: "<TestCases />"));
            Assert.Equal(0, code);
            Assert.Contains("There are no tests defined!", output);
        }

        [Fact]
        public void BrokenPluginIsReportedAndTheOthersStillRun()
        {
            // A file that is no assembly is put beside the plug-in interface's assembly, so the
            // runner tries to load it. The failure goes to the error output, and the run still
            // ends with code 2. The finally deletes the file so later tests do not meet it.
            var broken = Path.Combine(Path.GetDirectoryName(typeof(IPlugin).Assembly.Location), "BrokenCliPlugin.dll");
            File.WriteAllText(broken, "no assembly");
            try
            {
                var (code, output, error) = Run("--nologo", "-i", Package());
                Assert.Contains($"Failed to load plugins '{broken}.", error);
                Assert.Equal(2, code);
                Assert.Contains("Overall result [failed]", output);
            }
            finally
            {
                File.Delete(broken);
            }
        }

        [Fact]
        public void VerifyParameterStopsOnAMissingParameterOrValue()
        {
            // Keys carry one dash less than the reported '--input'. A missing key and an empty
            // value fail with different messages, while a parameter flagged false may hold null.
            var expected = new List<(string, bool)> { ("-input", true) };
            var missing = Assert.Throws<InvalidOperationException>(() => PluginUtils.VerifyParameter(expected, new Dictionary<string, string> { ["-output"] = "x" }));
            Assert.Equal("Missing required parameter '--input'!", missing.Message);
            var empty = Assert.Throws<InvalidOperationException>(() => PluginUtils.VerifyParameter(expected, new Dictionary<string, string> { ["-input"] = "" }));
            Assert.Equal("Missing value for parameter '--input'!", empty.Message);
            PluginUtils.VerifyParameter(new List<(string, bool)> { ("-output", false) }, new Dictionary<string, string> { ["-output"] = null });
        }
    }
}
