/*
 * Finds a log's companion table by suffix. "{name}_sections" is preferred over "{name}_Metadata",
 * the choice records whether both existed, and null means neither was found.
 */
using ArcGIS.Core.Data;
using System;

namespace Cyvelio.GroundModel.Core.WellRegistration
{
    /// <summary>
    /// Locates a log's companion metadata table by name: <c>{name}_sections</c> (LAS) else
    /// <c>{name}_Metadata</c> (CSV). Case-sensitive. Returns null if neither exists.
    /// </summary>
    public static class CompanionTableLocator
    {
        public static CompanionRef Locate(string gdbPath, string fcName)
        {
            using (Geodatabase gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
            {
                // Both names are probed so the result can report when both tables exist. For
                // example, with "Log1_sections" and "Log1_Metadata" present, the result is the
                // sections table with the flag set.
                bool hasSections = TableExists(gdb, fcName + "_sections");
                bool hasMetadata = TableExists(gdb, fcName + "_Metadata");

                if (hasSections)
                {
                    return new CompanionRef(fcName + "_sections", CompanionSchemaKind.LasSections, hasMetadata);
                }

                if (hasMetadata)
                {
                    // The flag is always false here, because reaching this line means no sections
                    // table exists.
                    return new CompanionRef(fcName + "_Metadata", CompanionSchemaKind.CsvMetadata, false);
                }

                return null;
            }
        }

        /// <summary>
        /// Any exception from reading the definition counts as "absent", not just "not found".
        /// </summary>
        private static bool TableExists(Geodatabase gdb, string name)
        {
            try
            {
                using (gdb.GetDefinition<TableDefinition>(name))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
