/*
 * Checks a set of files before a merged import and reports two kinds of conflict. First, for every
 * group present in two or more files, it compares the heading, unit and type lines of each later
 * file with those of the first file containing the group. Second, it gathers every non-empty
 * LOCA_ID value across files and flags IDs that occur more than once. PrecheckResult carries both
 * lists and counts as valid only when both are empty. ValidateAsync runs the same check on the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{

    public sealed class PrecheckResult
    {
        public IReadOnlyList<SchemaConflict> SchemaConflicts { get; }
        public IReadOnlyList<DuplicateLocaConflict> DuplicateLocas { get; }

        public bool IsValid =>
            SchemaConflicts.Count == 0 &&
            DuplicateLocas.Count == 0;

        public PrecheckResult(
            IReadOnlyList<SchemaConflict> schemaConflicts,
            IReadOnlyList<DuplicateLocaConflict> duplicateLocas)
        {
            SchemaConflicts = schemaConflicts;
            DuplicateLocas = duplicateLocas;
        }
    }

    public sealed class MergedImportPrecheck
    {
        /// <summary>
        /// Validate runs on a thread-pool thread via Task.Run, so the scanners are read off the
        /// calling thread.
        /// </summary>
        public Task<PrecheckResult> ValidateAsync(IList<PathItem> files)
        {
            return Task.Run(() => Validate(files));
        }

        public PrecheckResult Validate(IList<PathItem> files)
        {
            List<SchemaConflict> schemaConflicts = new List<SchemaConflict>();
            List<DuplicateLocaConflict> duplicateLocas = new List<DuplicateLocaConflict>();

            // Group name to the files defining it, in input order; the first entry becomes the
            // reference for schema comparison.
            Dictionary<string, List<PathItem>> filesPerGroup = new Dictionary<string, List<PathItem>>();
            foreach (PathItem item in files)
            {
                foreach (string g in item.Scanner.GroupNames())
                {
                    List<PathItem> list;
                    if (!filesPerGroup.TryGetValue(g, out list))
                    {
                        list = new List<PathItem>();
                        filesPerGroup[g] = list;
                    }

                    list.Add(item);
                }
            }

            foreach (KeyValuePair<string, List<PathItem>> kv in filesPerGroup)
            {
                string group = kv.Key;
                List<PathItem> list = kv.Value;
                // A group found in only one file has nothing to compare against.
                if (list.Count < 2)
                {
                    continue;
                }

                // Each file is compared only with the first, not pairwise, e.g. files B and C that
                // both differ from A give two conflicts per differing line.
                PathItem first = list[0];
                // Neither data rows nor header types are requested, since only the three schema
                // lines are compared.
                AGSTableLines table1 = first.Scanner.GroupRows(group, false, false);
                // Only the file name is reported, so files with the same name in different folders
                // get the same label.
                string file1 = System.IO.Path.GetFileName(first.Path);

                for (int i = 1; i < list.Count; i++)
                {
                    PathItem item = list[i];
                    AGSTableLines table2 = item.Scanner.GroupRows(group, false, false);
                    string file2 = System.IO.Path.GetFileName(item.Path);

                    // Null lines count as empty, and the comparison is ordinal, so any case or
                    // whitespace difference is a conflict.
                    if (!string.Equals(table1.HeadingLine ?? string.Empty, table2.HeadingLine ?? string.Empty, StringComparison.Ordinal))
                    {
                        schemaConflicts.Add(new SchemaConflict(
                            group,
                            SchemaRowKind.Heading,
                            file1,
                            table1.HeadingLine ?? string.Empty,
                            file2,
                            table2.HeadingLine ?? string.Empty));
                    }

                    if (!string.Equals(table1.UnitLine ?? string.Empty, table2.UnitLine ?? string.Empty, StringComparison.Ordinal))
                    {
                        schemaConflicts.Add(new SchemaConflict(
                            group,
                            SchemaRowKind.Unit,
                            file1,
                            table1.UnitLine ?? string.Empty,
                            file2,
                            table2.UnitLine ?? string.Empty));
                    }

                    if (!string.Equals(table1.TypeLine ?? string.Empty, table2.TypeLine ?? string.Empty, StringComparison.Ordinal))
                    {
                        schemaConflicts.Add(new SchemaConflict(
                            group,
                            SchemaRowKind.Type,
                            file1,
                            table1.TypeLine ?? string.Empty,
                            file2,
                            table2.TypeLine ?? string.Empty));
                    }
                }
            }

            // Maps each LOCA_ID to one file name per occurrence.
            Dictionary<string, List<string>> locaIdToFiles = new Dictionary<string, List<string>>();
            foreach (PathItem item in files)
            {
                if (!item.Scanner.GroupNames().Contains("LOCA"))
                {
                    continue;
                }

                AGSTableLines loca = item.Scanner.GroupRows("LOCA");
                // The LOCA_ID column of the file's LOCA rows supplies the IDs to compare.
                List<string> ids = loca.GetDataColumn("LOCA_ID");
                string fileName = System.IO.Path.GetFileName(item.Path);
                foreach (string id in ids)
                {
                    // Blank IDs are not counted as duplicates.
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    List<string> fileList;
                    if (!locaIdToFiles.TryGetValue(id, out fileList))
                    {
                        fileList = new List<string>();
                        locaIdToFiles[id] = fileList;
                    }

                    // Names are added per occurrence, so an ID repeated within one file, e.g. BH1
                    // twice in a.ags, gives [a.ags, a.ags] and is flagged too.
                    fileList.Add(fileName);
                }
            }

            foreach (KeyValuePair<string, List<string>> pair in locaIdToFiles)
            {
                if (pair.Value.Count > 1)
                {
                    duplicateLocas.Add(new DuplicateLocaConflict(pair.Key, pair.Value));
                }
            }

            return new PrecheckResult(schemaConflicts, duplicateLocas);
        }
    }
}
