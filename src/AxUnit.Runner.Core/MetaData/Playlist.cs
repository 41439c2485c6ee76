using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AxUnit.Runner.Core.MetaData.TestCaseData;

namespace AxUnit.Runner.Core.MetaData.Playlist
{
    /// <summary>
    /// The tests that are to be run; all of them when it names none.
    /// </summary>
    public class AxUnitPlaylist
    {
        public AxUnitPlaylist(ISet<string> testNames)
        {
            TestNames = testNames;
        }

        public ISet<string> TestNames { get; }

        /// <summary>
        /// A null set means no filter, so every test is contained. An empty set contains none.
        /// </summary>
        public bool Contains(TestMetaInformation test) => TestNames == null || TestNames.Contains(test.Name);
    }

    public static class AxUnitPlaylistFactory
    {
        public static AxUnitPlaylist GetAllRunningPlaylist() => new AxUnitPlaylist(null);

        /// <summary>
        /// A playlist file names one test a line, by its fully qualified name; all of its test cases run.
        /// </summary>
        public static AxUnitPlaylist ReadPlaylist(Stream stream)
        {
            // Splitting on '\n' and trimming also drops the '\r' of CRLF lines. Blank lines are
            // skipped, and names match ignoring case.
            var lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l != string.Empty);
            return new AxUnitPlaylist(new HashSet<string>(lines, StringComparer.OrdinalIgnoreCase));
        }
    }
}
