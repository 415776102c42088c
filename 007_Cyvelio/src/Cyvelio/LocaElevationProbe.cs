/*
 * Counts the positive, negative and zero values of one LOCA elevation column and turns the counts
 * into a sign situation, with an example borehole when all signed values agree. Probe reads one
 * scanner's LOCA group; Aggregate sums several Probe results. Both classify through the same
 * private Situation rule, so one file and many files are judged alike.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// What the LOCA elevation column of one or more files holds: how many values are positive and
    /// negative, and an example borehole for the prompt.
    /// </summary>
    public class LocaElevationProbeResult
    {
        public LocaElevationSignSituation Situation { get; init; }
        public AGSLocationCoordinates.Z_COLUMN Column { get; init; }
        public int PositiveCount { get; init; }
        public int NegativeCount { get; init; }
        public string ExampleLocaId { get; init; }
        public double? ExampleValue { get; init; }
    }

    /// <summary>
    /// Reads the LOCA elevation column (LOCA_GL or LOCA_LOCZ) before import, so the user can be
    /// asked about the sign convention. Blank or non-numeric values are not counted.
    /// </summary>
    public static class LocaElevationProbe
    {
        public static LocaElevationProbeResult Probe(IAGSScanner scanner, AGSLocationCoordinates.Z_COLUMN column)
        {
            // Only LOCA_GL and LOCA_LOCZ map to a heading; any other column, such as NOT_FOUND,
            // leaves it null and ends in NoData below.
            string heading = column == AGSLocationCoordinates.Z_COLUMN.LOCA_GL ? "LOCA_GL"
                : column == AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ ? "LOCA_LOCZ" : null;
            // A missing column or LOCA group gives NoData with zero counts and no example, the
            // same as a column whose values are all blank.
            if (heading == null || !scanner.GroupNames().Contains("LOCA"))
            {
                return new LocaElevationProbeResult { Situation = LocaElevationSignSituation.NoData, Column = column };
            }
            AGSTableLines loca = scanner.GroupRows("LOCA", true, false);
            if (!loca.HeaderExists(heading))
            {
                return new LocaElevationProbeResult { Situation = LocaElevationSignSituation.NoData, Column = column };
            }
            // Both lists are read by the same row index i, so the id of a value is the LOCA_ID of
            // its row.
            List<string> ids = loca.GetDataColumn("LOCA_ID");
            List<string> values = loca.GetDataColumn(heading);
            int positive = 0, negative = 0, zero = 0;
            string positiveId = null, negativeId = null;
            double positiveValue = 0, negativeValue = 0;
            for (int i = 0; i < values.Count; i++)
            {
                // Invariant culture is used, so "-12.5" parses as -12.5 on any machine; blank or
                // non-numeric cells are skipped and counted nowhere.
                if (!double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                {
                    continue;
                }
                if (v > 0)
                {
                    // The post-increment compares the old count, so only the first positive row in
                    // file order becomes the example; the negative branch works the same way.
                    if (positive++ == 0) { positiveId = ids[i]; positiveValue = v; }
                }
                else if (v < 0)
                {
                    if (negative++ == 0) { negativeId = ids[i]; negativeValue = v; }
                }
                else
                {
                    zero++;
                }
            }
            LocaElevationSignSituation situation = Situation(positive, negative, zero > 0);
            // Only AllPositive and AllNegative carry an example. Values "3.2", "-1" and "" give
            // one positive and one negative, so the result is Mixed, with a null id and value.
            bool useNegative = situation == LocaElevationSignSituation.AllNegative;
            bool hasExample = situation == LocaElevationSignSituation.AllPositive || useNegative;
            return new LocaElevationProbeResult
            {
                Situation = situation,
                Column = column,
                PositiveCount = positive,
                NegativeCount = negative,
                ExampleLocaId = hasExample ? (useNegative ? negativeId : positiveId) : null,
                ExampleValue = hasExample ? (useNegative ? negativeValue : positiveValue) : null,
            };
        }

        /// <summary>
        /// Adds up the counts of several files. The column and example come from the first file
        /// whose example fits the combined situation.
        /// </summary>
        public static LocaElevationProbeResult Aggregate(IList<LocaElevationProbeResult> results)
        {
            // A result carries no zero count, so zeros are only known from files whose own
            // situation is AllZero.
            int positive = results.Sum(r => r.PositiveCount);
            int negative = results.Sum(r => r.NegativeCount);
            bool anyZero = results.Any(r => r.Situation == LocaElevationSignSituation.AllZero);
            LocaElevationSignSituation situation = Situation(positive, negative, anyZero);
            // The example must come from a file whose own situation equals the combined one. With
            // one AllPositive file and one NoData file, the combined situation is AllPositive and
            // the first file supplies the example; an AllPositive file plus an AllNegative file
            // give Mixed, and no file matches.
            LocaElevationProbeResult example = results.FirstOrDefault(r => r.Situation == situation && r.ExampleLocaId != null);
            // The column falls back to the first file with data, then to the first file, then to
            // NOT_FOUND when the list is empty, where the counts are 0 and the situation is
            // NoData.
            LocaElevationProbeResult withData = results.FirstOrDefault(r => r.Situation != LocaElevationSignSituation.NoData);
            return new LocaElevationProbeResult
            {
                Situation = situation,
                Column = (example ?? withData ?? results.FirstOrDefault())?.Column ?? AGSLocationCoordinates.Z_COLUMN.NOT_FOUND,
                PositiveCount = positive,
                NegativeCount = negative,
                ExampleLocaId = example?.ExampleLocaId,
                ExampleValue = example?.ExampleValue,
            };
        }

        /// <summary>
        /// Mixed is tested first, and zeros only decide the result when there are no signed values:
        /// (0, 0, true) gives AllZero, and (2, 0, true) gives AllPositive.
        /// </summary>
        private static LocaElevationSignSituation Situation(int positive, int negative, bool anyZero)
        {
            if (positive > 0 && negative > 0) return LocaElevationSignSituation.Mixed;
            if (positive > 0) return LocaElevationSignSituation.AllPositive;
            if (negative > 0) return LocaElevationSignSituation.AllNegative;
            return anyZero ? LocaElevationSignSituation.AllZero : LocaElevationSignSituation.NoData;
        }
    }
}
