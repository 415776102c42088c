using System.Collections.Generic;

namespace Cyvelio
{
    /// <summary>
    /// The boreholes an import drops under the "skip LOCA" rule: LOCA rows whose chosen X/Y
    /// columns do not both parse as numbers. Rows of other groups that name them are dropped too.
    /// </summary>
    public class AgsImportSkipPlan
    {
        /// <summary>
        /// LOCA_IDs in file order.
        /// </summary>
        public List<string> SkippedLocaIds { get; } = new List<string>();

        /// <summary>
        /// Without an XY column pair no borehole is skipped: the import then reads no coordinates.
        /// </summary>
        public static AgsImportSkipPlan Compute(IAGSScanner scanner, AGSLocationCoordinates.XY_COLUMNS xyColumns)
        {
            AgsImportSkipPlan plan = new AgsImportSkipPlan();
            (string x, string y) = xyColumns switch
            {
                AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN => ("LOCA_NATE", "LOCA_NATN"),
                AGSLocationCoordinates.XY_COLUMNS.LOCA_LOCX_LOCA_LOCY => ("LOCA_LOCX", "LOCA_LOCY"),
                _ => (null, null),
            };
            if (x == null || !scanner.GroupNames().Contains("LOCA"))
            {
                return plan;
            }
            AGSTableLines loca = scanner.GroupRows("LOCA", true, false);
            AGSDataReader reader = new AGSDataReader(loca);
            for (int i = 0; i < reader.RowCount; i++)
            {
                reader.ReadLine(i);
                if (!AgsCoord.IsParseable(reader.ValueAsString(x)) || !AgsCoord.IsParseable(reader.ValueAsString(y)))
                {
                    plan.SkippedLocaIds.Add(reader.ValueAsString("LOCA_ID"));
                }
            }
            return plan;
        }
    }
}
