/*
 * Results of a coverage run: for each function, whether each trace point was hit, from which a
 * coverage percentage is computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AxUnit.Runner.Core.Results.Coverage
{
    public class TracePointResult
    {
        public TracePointResult(int id, bool covered)
        {
            Id = id;
            Covered = covered;
        }

        public int Id { get; }
        public bool Covered { get; }
    }

    public class CoverageResult
    {
        public CoverageResult(string name, List<TracePointResult> tracePointResults)
        {
            Name = name;
            TracePointResults = tracePointResults;
        }

        public string Name { get; }
        public List<TracePointResult> TracePointResults { get; }

        /// <summary>
        /// Covered share in percent, rounded to two decimals; no trace points gives 0 rather than a
        /// division by zero. Example: 2 of 3 covered gives 200/3 = 66.666…, rounded to 66.67.
        /// </summary>
        public float CalculateCoveragePercentage() =>
            TracePointResults.Count == 0 ? 0f : MathF.Round(100f * TracePointResults.Count(t => t.Covered) / TracePointResults.Count, 2);
    }

    public class AxUnitCoverageResult
    {
        public AxUnitCoverageResult(List<CoverageResult> coverageResults)
        {
            CoverageResults = coverageResults;
        }

        public List<CoverageResult> CoverageResults { get; }
    }
}
