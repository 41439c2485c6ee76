/*
 * Drives one run of the test runner. Run registers the built-in and plugin options with the
 * application and sets CurrentPluginRegistry. It then hands control to App.Run, which calls
 * StartApp back with the parsed argument pairs. StartApp locates the single .app package in the
 * input directory, picks a responsible plugin, reads test metadata and runs the tests. Setup
 * failures are raised as ExpectedException with an ErrorCodes value; otherwise the result is the
 * number of failed test cases.
 */
using AX.Verifier;
using AxUnit.Runner.AppAbstraction;
using AxUnit.Runner.Cli.Itf;
using AxUnit.Runner.Core; 
using AxUnit.Runner.Core.FileReader;
using AxUnit.Runner.Core.MetaData; 
using AxUnit.Runner.Core.MetaData.CodeCoverage; 
using AxUnit.Runner.Core.MetaData.Playlist; 
using AxUnit.Runner.Core.MetaData.TestCaseData; 
using AxUnit.Runner.Core.Output;
using AxUnit.Runner.Core.Results.TestingResult; 
using AxUnit.Runner.Core.Runner; 
using AxUnit.Runner.Core.Writer;
using AxUnit.Runner.Output;
using AxUnit.Runner.Plugin;
using System;
using System.Collections.Generic; 
using System.Diagnostics;
using System.IO; 
using System.Linq; 
using System.Reflection;

namespace AxUnit.Runner
{
    public class TestRunnerStartup
    {
        static string ProgramName => Assembly.GetExecutingAssembly().GetName().Name;
        static string ProgramDescription => "AxUnit Runner";

        public IApplication App { get; }
        internal PluginRegistry CurrentPluginRegistry { get; private set; }

        public TestRunnerStartup(IApplication app)
        {
            App = app;
            App.Name = ProgramName;
            App.Description = ProgramDescription;
        }

        public int Run(string[] args)
        {
            // The preroll prints before any option is parsed, so --nologo is found by scanning the
            // raw arguments for an exact match.
            if (!string.IsNullOrEmpty(CliConfiguration.PrerollMessage) && !HasNoLogo(args))
            {
                App.WriteToStdOut(CliConfiguration.PrerollMessage);
            }

            var cliOptions = new List<CliOption>();
            // The registry is kept in a property because StartApp, reached later through the
            // callback, must use the same plugin instances.
            CurrentPluginRegistry = new PluginRegistry(App.WriteToStdError, new PluginFinder(App.WriteToStdError));
            // Plugins are created here, before parsing, because their option definitions must be
            // registered alongside the built-in ones.
            var plugins = CurrentPluginRegistry.EnumeratePlugins(); 

            cliOptions.AddRange(CliOptions.GetOptions());
            cliOptions.AddRange(plugins.SelectMany(p => p.GetPossibleCliOptions()));

            App.AddCliOptions(cliOptions); 
            // StartApp is reached only through this callback, which supplies the parsed (name,
            // values) pairs.
            App.StartAppCallback = options => StartApp(options);

            return App.Run(args);
        }

        private bool HasNoLogo(string[] args) => args.Any(arg => arg == "--nologo");

        private int StartApp(IEnumerable<(string argName, List<string> values)> parameter)
        {
            var options = ParseResults(parameter);

            // A missing --input becomes an empty string in ParseResults, and Directory.Exists
            // rejects it. Both a missing and a nonexistent directory therefore end here.
            if (options.LoadableDir == null || !Directory.Exists(options.LoadableDir))
            {
                throw new ExpectedException(new DirectoryNotFoundException(
                        $"Could not find directory '{options.LoadableDir}'. Please run 'apax build' before the test."),
                    ErrorCodes.InvalidArgumentsProvided);
            }

            var apps = Directory.GetFiles(options.LoadableDir, "*.app");

            // Zero packages and several packages are both rejected; for example, two .app files
            // give Length 2 and ApplicationNotFound.
            if (apps.Length != 1)
                throw new ExpectedException(
                    new FileNotFoundException($"Expect exactly one *.app file in {options.LoadableDir}"),
                    ErrorCodes.ApplicationNotFound);

            var resource = new PackageResourceProvider(apps[0]);

            var plugin = CurrentPluginRegistry.GetResponsiblePlugin(resource); 
            if (plugin == null)
                throw new ExpectedException(
                    new InvalidOperationException("Could not find responsible Plugin! Do you have .bin or .ll data?"),
                    ErrorCodes.NoTestCasesAvailable);

            // The plugin receives the raw argument pairs, so it can read its own options that
            // ParseResults doesn't map.
            var engine = plugin.Create(parameter, resource); 

            ITestRunnerOutput testOutput = options.MachineReadableOutputOnly ? new MachineReadableOutput(App.WriteToStdOut) : new HumanReadableOutput(App.WriteToStdOut); 

            DirectoryInfo outputDirectory = null;  

            // Without --output, outputDirectory stays null and the write callback below skips
            // result files. Console output still goes through testOutput.
            if (!string.IsNullOrEmpty(options.OutputDir))
            {
                outputDirectory = new DirectoryInfo(options.OutputDir);
                outputDirectory.Create();
            }

            // The package is found again with Single(), which matches the exactly-one check above.
            var metaData = ReadMetaData(new PackageResourceProvider(Directory.GetFiles(options.LoadableDir, "*.app").Single()), options.PlaylistFile);
            var (valid, res) = ValidateTestMeta(metaData) ; 
            // A package without tests prints a message and exits with 0 rather than failing.
            if(!valid)
            {
                return res; 
            }

            // Meta-only mode stops after listing the test cases, before any test runs and before
            // the pid file is written.
            if (options.MetaDataOnly)
            {
                testOutput.TestCasesAvailable(metaData);
                return 0; 
            }

            var testRunner = new TestRunner(metaData, engine,
                (fileName, writeCallback) =>
                {
                    if (outputDirectory != null)
                    {
                        var fw = File.OpenWrite(outputDirectory.GetFileInfo(fileName).RemoveIfExists().FullName);
                        writeCallback(fw);
                        fw.Close();
                    }
                }, testOutput);

            // GetSingleStringOption yields "" when --write-pid is absent, so the process id is
            // written as plain text only when a path was given.
            if (options.TempFileWithUuid != "")
            {
                Process currentProcess = Process.GetCurrentProcess();
                File.WriteAllText(options.TempFileWithUuid, currentProcess.Id.ToString());
            }
            
            // The exit code is the count of failed cases across all results; for example, results
            // with 1 and 3 failed cases return 4, and 0 means every case passed.
            return testRunner.RunTests().TestCaseResults.TestResults.SelectMany(tr => tr.TestCases.Where(tc => tc.TestStatus.IsFailed())).Count();
        }

        /// <summary>
        /// Finds one parsed option by its exact "short|long" key and returns its values. It returns
        /// an empty list when the key is absent or has no values. SingleOrDefault throws if the
        /// same key occurs twice.
        /// </summary>
        static List<string> GetValueForArgumentName(IEnumerable<(string argName, List<string> values)> cmdArgs, string argName, bool optional = false)
        {
            if (!cmdArgs.Any(c => c.argName.Equals(argName)))
                return new List<string>();

            var result = cmdArgs.SingleOrDefault(c => c.argName.Equals(argName));
            if(!result.values.Any())
                return new List<string>();
            
            return result.values;
        }

        /// <summary>
        /// Maps the parsed pairs to StartupOptions. Any option without a single non-empty value
        /// falls back to "" or false.
        /// </summary>
        public StartupOptions ParseResults(IEnumerable<(string argName, List<string> values)> cmdArgs)
        {
            var inputDirs = GetValueForArgumentName(cmdArgs, "-i|--input");
            var outputDirs = GetValueForArgumentName(cmdArgs, "-o|--output", optional: true);
            var metaDataOnly = GetValueForArgumentName(cmdArgs, "|--only-meta", optional:true);
            var machineReadable = GetValueForArgumentName(cmdArgs, "-m|--machine-readable", optional:true);
            var playlistFile = GetValueForArgumentName(cmdArgs, "-p|--playlist-file", optional:true); 
            var pidFile = GetValueForArgumentName(cmdArgs, "-w-pid|--write-pid", optional: true); 

            var inputDirectory = GetSingleStringOption(inputDirs);
            var outputDirectory = GetSingleStringOption(outputDirs);
            var playlist = GetSingleStringOption(playlistFile);
            var machineReadableOutput = GetBooleanOption(machineReadable, defaultValue: false);
            var metaDataOnlyOutput = GetBooleanOption(metaDataOnly, defaultValue: false);
            var pidOutputfile = GetSingleStringOption(pidFile);

            return new StartupOptions
            {
                LoadableDir = inputDirectory,
                OutputDir = outputDirectory,
                PlaylistFile = playlist,
                MetaDataOnly = metaDataOnlyOutput,
                MachineReadableOutputOnly = machineReadableOutput, 
                TempFileWithUuid = pidOutputfile
            };
        }

        /// <summary>
        /// Only a single value is interpreted: "true" or "false" parse in any casing, and an empty
        /// value returns true. Other text yields false, because a failed TryParse sets result to
        /// false. No values, or several, keep defaultValue.
        /// </summary>
        private static bool GetBooleanOption(List<string> values, bool defaultValue = true)
        {
            var result = defaultValue;
            if (values.Count == 1)
            {
                var value = values.Single();
                if (!bool.TryParse(value, out result) && string.IsNullOrEmpty(value))
                    return true;
            }
            return result;
        }

        /// <summary>
        /// Only exactly one non-empty value is returned. None, several or one empty value all give
        /// defaultValue, so two values behave like none.
        /// </summary>
        private static string GetSingleStringOption(List<string> values, string defaultValue = "")
        {
            if (!values.Any())
                return defaultValue;

            if (values.Count > 1)
                return defaultValue;

            var value = values.Single();
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            return value;
        }

        TestMetaData ReadMetaData(IResourceProvider resources, string playlistFile)
        {
            var tests = resources.ReadResource("TestCasesMeta.xml", TestMetaDataReader.Read);
            FunctionCoverageData coverage = null;

            // Coverage data is optional and read only when the package contains it, while test
            // case metadata is always read.
            if (resources.ContainsResource("CoverageMeta.xml"))
            {
                coverage = resources.ReadResource("CoverageMeta.xml", CoverageMetaReader.Read);
            }

            AxUnitPlaylist playlist; 
            // Without a playlist file, every test runs. Otherwise the playlist is read from disk,
            // not from the package, and the stream is disposed when the else block ends.
            if(string.IsNullOrEmpty(playlistFile))
            {
                playlist = AxUnitPlaylistFactory.GetAllRunningPlaylist(); 
            }
            else
            {
                using var stream = File.OpenRead(playlistFile);
                playlist = AxUnitPlaylistFactory.ReadPlaylist(stream); 
            }

            return new TestMetaData(tests, coverage, playlist);
        }

        /// <summary>
        /// The bool says whether to go on; the int is the exit code StartApp returns when the
        /// answer is no, which is 0 for a package without tests.
        /// </summary>
        public (bool, int) ValidateTestMeta(TestMetaData data)
        {
            if (!data.TestCasesMetaData.TestsMetaInformation.Any())
            {
                App.WriteToStdOut("There are no tests defined!");
                return (false, 0); 
            }
            return (true, 0);
        }
    }
}
