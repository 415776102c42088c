/*
 * Reads one companion table into ordered key/value pairs. LAS section tables keep only rows whose
 * Section is Well or Parameter, keyed by Mnemonic. Other tables are keyed by their Key column.
 * Rows with an empty key are dropped. When a key repeats, the first row is kept and the key is
 * listed once among the duplicates. Any exception becomes an error result instead of being thrown.
 */
using ArcGIS.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.GroundModel.Core.WellRegistration
{
    /// <summary>
    /// On success, Error is null. On failure, both lists are empty and Error holds the exception
    /// message.
    /// </summary>
    public sealed record CompanionReadResult(IReadOnlyList<CompanionEntry> Entries, IReadOnlyList<string> DuplicateKeys, string Error);

    /// <summary>
    /// Reads a located companion table into ordered key/value entries. Kind-aware:
    /// LAS sections keep only <c>Well</c>/<c>Parameter</c> rows;
    /// CSV metadata keeps all rows with a non-empty Key.
    /// </summary>
    public static class CompanionEntryReader
    {
        public static CompanionReadResult Read(string gdbPath, CompanionRef companion)
        {
            try
            {
                // The geodatabase is opened again on each call and disposed before the method
                // returns.
                using (Geodatabase gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                using (Table table = gdb.OpenDataset<Table>(companion.TableName))
                {
                    List<CompanionEntry> entries = new List<CompanionEntry>();
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    List<string> duplicates = new List<string>();

                    using (RowCursor cursor = table.Search())
                    {
                        while (cursor.MoveNext())
                        {
                            using (Row row = cursor.Current)
                            {
                                string key;
                                string value;
                                if (companion.Kind == CompanionSchemaKind.LasSections)
                                {
                                    string section = row["Section"]?.ToString() ?? "";
                                    // The comparison is exact and case-sensitive, so "well" or
                                    // "WELL" rows are skipped.
                                    if (section != "Well" && section != "Parameter")
                                    {
                                        continue;
                                    }

                                    // A null field value becomes "", so a row with a null Mnemonic
                                    // falls into the empty-key skip below.
                                    key = row["Mnemonic"]?.ToString() ?? "";
                                    value = row["Value"]?.ToString() ?? "";
                                }
                                else
                                {
                                    key = row["Key"]?.ToString() ?? "";
                                    value = row["Value"]?.ToString() ?? "";
                                }

                                if (key.Length == 0)
                                {
                                    continue;
                                }

                                // Example: if key A appears three times, the first row is kept,
                                // the other two are skipped, and A appears once in the duplicates
                                // list.
                                if (!seen.Add(key))
                                {
                                    if (!duplicates.Contains(key))
                                    {
                                        duplicates.Add(key);
                                    }

                                    continue; // first occurrence wins
                                }

                                entries.Add(new CompanionEntry(key, value));
                            }
                        }

                        return new CompanionReadResult(entries, duplicates, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch covers opening, searching and reading. A missing column therefore
                // fails the whole table, not just one row.
                return new CompanionReadResult(Array.Empty<CompanionEntry>(), Array.Empty<string>(), ex.Message);
            }
        }
    }
}
