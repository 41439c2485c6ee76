/*
 * Builds the runner's own command-line options, which TestRunnerStartup merges with the options
 * each plugin contributes before passing them to the application. Each entry pairs a short and a
 * long name with help text, a value type and further constructor settings. ParseResults looks
 * values up by keys built from these names, such as "-i|--input", or "|--only-meta" where the
 * short name is empty. Renaming an option here therefore means changing the matching key there.
 */
using System.Collections.Generic; 
using AxUnit.Runner.Core; 
 
namespace AxUnit.Runner
{
    sealed class CliOptions
    {
        /// <summary>
        /// A new list is built on every call. The third argument is true only for --input, the one
        /// option whose help text says Required. Entries with ShowInHelpText set to false stay
        /// accepted but are left out of the help listing.
        /// </summary>
        public static IEnumerable<CliOption> GetOptions() => new List<CliOption>
        {
            new CliOption("-i",
                "--input",
                true,
                "Required. The directory containing the loadable to be downloaded.",
                typeof(string),
                1)
            {
                // Marks the value as a directory path. StartApp separately checks that this
                // directory exists before using it.
                AcceptanceType = AcceptsType.Directory
            },
            new CliOption("-o",
                "--output",
                false,
                "Optional. The output path where the results should be stored. If not specified, results are only written to the console.",
                typeof(string),
                1)
            {
                AcceptanceType = AcceptsType.Directory
            },
            new CliOption(string.Empty,
                "--only-meta",
                false,
                "Optional. When this option is set the application only prints meta information about the test cases and does not execute them.",
                typeof(bool),
                2),
            new CliOption(string.Empty,
                            "--nologo",
                            false,
                            "Optional. When this option is set the application omits the preroll message.",
                            typeof(bool),
                            2),
            new CliOption("-m",
                "--machine-readable",
                false,
                "Optional. Controls whether console output should be machine-readable.",
                typeof(bool),
                2),
            new CliOption("-p",
                "--playlist-file",
                false,
                "Optional. The playlist file containing tests that are to be run. If none given, execute all tests.",
                typeof(string),
                1),
            new CliOption("-l","--log",false,"Optional. The playlist file containing tests that are to be run. If none given, execute all tests.", typeof(string), 1)
            {
                ShowInHelpText = false
            },
            new CliOption("-w-pid","--write-pid",false,"Optional. The path is required to write pid of axunit runner to be killed on exit.", typeof(string), 1)
            {
                ShowInHelpText = false,
                AcceptanceType = AcceptsType.Directory
            }
        };
    }
}
