/*
 * Gathers what is known of a package before it runs: its test cases, its coverage trace points and
 * its playlist, bundled in TestMetaData. TestMetaDataReader makes one TestMetaInformation for each
 * TestCase element, in document order, and fills in defaults for the attributes that may be left
 * out.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AxUnit.Runner.Core.MetaData.CodeCoverage;
using AxUnit.Runner.Core.MetaData.Playlist;
using AxUnit.Runner.Core.MetaData.TestCaseData;

namespace AxUnit.Runner.Core.MetaData
{
    /// <summary>
    /// What the runner knows of a package before it runs it.
    /// </summary>
    public class TestMetaData
    {
        public TestMetaData(TestCasesMetaData tests, FunctionCoverageData coverage, AxUnitPlaylist playlist)
        {
            TestCasesMetaData = tests;
            CoverageMetaData = coverage;
            Playlist = playlist;
        }

        public TestCasesMetaData TestCasesMetaData { get; }
        public FunctionCoverageData CoverageMetaData { get; }
        public AxUnitPlaylist Playlist { get; }
    }
}

namespace AxUnit.Runner.Core.MetaData.TestCaseData
{
    public class TestMetaInformation
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Parameter { get; set; }
        /// <summary>
        /// File and line of the test, or null when the TestCase had no File attribute.
        /// </summary>
        public (string, int)? SourceLocation { get; set; }
        public List<AssertLocation> AssertLocations { get; set; }
    }

    public class TestCasesMetaData
    {
        public TestCasesMetaData(List<TestMetaInformation> tests)
        {
            TestsMetaInformation = tests;
        }

        public List<TestMetaInformation> TestsMetaInformation { get; }
    }

    /// <summary>
    /// Reads TestCasesMeta.xml:
    /// &lt;TestCases&gt;&lt;TestCase ID="1" Name="Ns.Test" Parameter="a:=1" File="test.st" Line="3"&gt;
    /// &lt;Assert File="test.st" Line="5" Column="9"/&gt;&lt;/TestCase&gt;&lt;/TestCases&gt;;
    /// Parameter, File, Line and the Assert elements may be left out.
    /// </summary>
    public static class TestMetaDataReader
    {
        public static TestCasesMetaData Read(Stream stream)
        {
            // ID is required, so the int cast throws if it is missing, while a missing Parameter
            // becomes the empty string. With File="test.st" and no Line, SourceLocation is
            // ("test.st", 0); without File it stays null even if Line is given. Each Assert must
            // have a Line, its Column defaults to 0, and its File may be null.
            return new TestCasesMetaData(XDocument.Load(stream).Root.Elements("TestCase").Select(tc => new TestMetaInformation
            {
                ID = (int)tc.Attribute("ID"),
                Name = (string)tc.Attribute("Name"),
                Parameter = (string)tc.Attribute("Parameter") ?? string.Empty,
                SourceLocation = tc.Attribute("File") == null ? null : ((string)tc.Attribute("File"), (int?)tc.Attribute("Line") ?? 0),
                AssertLocations = tc.Elements("Assert")
                    .Select(a => new AssertLocation((string)a.Attribute("File"), (int)a.Attribute("Line"), (int?)a.Attribute("Column") ?? 0))
                    .ToList()
            }).ToList());
        }
    }
}
