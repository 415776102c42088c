using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// Texts for the import log.
    /// </summary>
    public static class AgsImportLog
    {
        /// <summary>
        /// One line naming the numeric columns of a group whose values could not be read as
        /// numbers and were stored as null, with the count per column; null when there are none.
        /// </summary>
        public static string FormatNulledColumnsSummary(string groupName, Dictionary<string, int> nulledColumns)
        {
            if (nulledColumns == null || nulledColumns.Count == 0)
            {
                return null;
            }
            int total = nulledColumns.Values.Sum();
            string columns = string.Join(", ", nulledColumns.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} ({kv.Value})"));
            return $"{groupName}: {total} value(s) in numeric columns were blank or not numbers and were stored as null: {columns}";
        }
    }
}
