/*
 * Loads the coverage metadata of a package: for each Function element, in document order, its name
 * and the IDs of its trace points.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AxUnit.Runner.Core.MetaData.CodeCoverage
{
    /// <summary>
    /// The coverage trace points of each function of a package.
    /// </summary>
    public class FunctionCoverageData
    {
        public FunctionCoverageData(List<(string Name, List<int> TracePoints)> functions)
        {
            Functions = functions;
        }

        public List<(string Name, List<int> TracePoints)> Functions { get; }
    }

    /// <summary>
    /// Reads CoverageMeta.xml:
    /// &lt;Coverage&gt;&lt;Function Name="Ns.Fn"&gt;&lt;TracePoint ID="1"/&gt;&lt;/Function&gt;&lt;/Coverage&gt;
    /// </summary>
    public static class CoverageMetaReader
    {
        public static FunctionCoverageData Read(Stream stream)
        {
            // Name is null when the attribute is absent; a TracePoint without ID makes the int
            // cast throw; a Function without TracePoint elements gives an empty list.
            return new FunctionCoverageData(XDocument.Load(stream).Root.Elements("Function")
                .Select(f => ((string)f.Attribute("Name"), f.Elements("TracePoint").Select(t => (int)t.Attribute("ID")).ToList()))
                .ToList());
        }
    }
}
