/*
 * Presents several AGSTextScanner sources as one IAGSScanner without joining their text.
 * GroupNames builds and caches the union of the sources' group names in first-seen order.
 * GroupRows collects the named group's table from each source that has it, in list order. It
 * concatenates their data rows, dropping rows listed in the per-source skip sets and, for
 * administrative groups, exact repeats. It then re-splits the first source's heading line to
 * rebuild headers for the merged table. ReadGroups only forwards to each source in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// <see cref="IAGSScanner"/> for the merge dialog: combines multiple AGS sources without concatenating their text.
    ///
    /// *<c>GroupRows(name)</c> merges all sources that have the group. That applies to every group, including DICT, ABBR, TYPE, etc., for dialog checks and “Supported only” previews — not only UI filtering.
    ///
    /// * For administrative groups, identical duplicate data rows are omitted from the merged output.
    ///
    /// * Heading/unit/type lines come from the first source, in list order, that defines that group.
    /// </summary>
    public class MergedAGSScanner : IAGSScanner
    {
        /// <summary>
        /// Groups treated as administrative schema/dictionary groups.
        /// For these groups, duplicate rows are omitted when merging.
        /// </summary>
        private static readonly HashSet<string> AdminGroupNames = new()
        {
            "PROJ", "TRAN", "ABBR", "TYPE", "DICT", "FILE", "UNIT", "LBSG", "PREM", "STND"
        };

        /// <summary>
        /// Parallel to _filenames and _perSourceSkipsByGroup: position i in each list describes the
        /// same source, which the constructor enforces by checking the counts.
        /// </summary>
        private readonly List<AGSTextScanner> _sources;
        private readonly List<string> _filenames;
        /// <summary>
        /// Per source, maps a group name to zero-based data row positions within that source's own
        /// table that are left out of the merge.
        /// </summary>
        private readonly List<Dictionary<string, HashSet<int>>> _perSourceSkipsByGroup;
        /// <summary>
        /// Filled on the first GroupNames call; later calls return that same list without
        /// consulting the sources again.
        /// </summary>
        private List<string>? _groupNamesCache;

        public MergedAGSScanner(IList<AGSTextScanner> sources, IList<string> filenames)
            : this(sources, filenames, null)
        {
        }

        public MergedAGSScanner(
            IList<AGSTextScanner> sources,
            IList<string> filenames,
            IList<Dictionary<string, HashSet<int>>>? perSourceSkipsByGroup)
        {
            if (sources == null || filenames == null)
            {
                throw new ArgumentNullException();
            }

            if (sources.Count != filenames.Count)
            {
                throw new ArgumentException("sources and filenames must have the same length");
            }

            if (perSourceSkipsByGroup != null && perSourceSkipsByGroup.Count != sources.Count)
            {
                throw new ArgumentException("perSourceSkipsByGroup must match sources length");
            }

            // Copies the caller's lists so later changes to them cannot shift the indices shared
            // by the three fields.
            _sources = sources.ToList();
            _filenames = filenames.ToList();
            // Without skips, one empty dictionary per source keeps index lookups in GroupRows
            // valid without null checks.
            _perSourceSkipsByGroup = perSourceSkipsByGroup != null
                ? perSourceSkipsByGroup.ToList()
                : Enumerable.Range(0, sources.Count).Select(_ => new Dictionary<string, HashSet<int>>()).ToList();
        }

        public void ReadGroups()
        {
            foreach (AGSTextScanner source in _sources)
            {
                source.ReadGroups();
            }
        }

        public bool HasDICTGroup()
        {
            return _sources.Any(s => s.HasDICTGroup());
        }

        /// <summary>
        /// Union in first-seen order, e.g. sources with [PROJ, LOCA] and [LOCA, GEOL] give [PROJ,
        /// LOCA, GEOL].
        /// </summary>
        public List<string> GroupNames()
        {
            if (_groupNamesCache != null)
            {
                return _groupNamesCache;
            }

            List<string> names = new();
            HashSet<string> seen = new();

            foreach (AGSTextScanner source in _sources)
            {
                foreach (string name in source.GroupNames())
                {
                    if (seen.Add(name))
                    {
                        names.Add(name);
                    }
                }
            }

            _groupNamesCache = names;
            return names;
        }

        public AGSTableLines GroupRows(string group)
        {
            return this.GroupRows(group, true, true);
        }

        public AGSTableLines GroupRows(string group, bool readData)
        {
            return this.GroupRows(group, readData, true);
        }

        public AGSTableLines GroupRows(string group, bool readData, bool createHeaderTypes)
        {
            // The original source index is kept so each table's skip set can be looked up after
            // filtering.
            List<(int Index, AGSTextScanner Source, AGSTableLines Table)> parts = new();

            for (int i = 0; i < _sources.Count; i++)
            {
                AGSTextScanner source = _sources[i];
                if (!source.GroupNames().Contains(group))
                {
                    continue;
                }

                // Membership was just checked, so the unchecked read is used.
                AGSTableLines table = source.GroupRowsNoCheck(group, readData);
                parts.Add((i, source, table));
            }

            // The filename comes from the first source holding the group; with no such source it
            // falls back to the first source, or to an empty string when there are no sources at
            // all.
            AGSTableLines merged = new AGSTableLines(
                parts.Count > 0 ? parts[0].Source.Filename : _sources.Count > 0 ? _sources[0].Filename : string.Empty,
                group)
            {
                HeadingLine = parts.Count > 0 ? parts[0].Table.HeadingLine : string.Empty,
                UnitLine = parts.Count > 0 ? parts[0].Table.UnitLine : string.Empty,
                TypeLine = parts.Count > 0 ? parts[0].Table.TypeLine : string.Empty,
            };

            List<string> mergedDataLines = new();
            // Duplicates are matched by exact ordinal line text, both within one source and across
            // sources; other groups keep every row.
            bool omitDuplicateDataRows = AdminGroupNames.Contains(group);
            HashSet<string>? seenAdminRows = omitDuplicateDataRows
                ? new HashSet<string>(StringComparer.Ordinal)
                : null;

            foreach (var part in parts)
            {
                int sourceIdx = part.Index;
                AGSTableLines table = part.Table;

                if (table.DataLines == null)
                {
                    continue;
                }

                // Skip positions index the source's unmerged DataLines, e.g. skips {0, 2} on four
                // rows keep rows 1 and 3 from that source.
                _perSourceSkipsByGroup[sourceIdx].TryGetValue(group, out HashSet<int>? skipRows);

                for (int di = 0; di < table.DataLines.Count; di++)
                {
                    if (skipRows != null && skipRows.Contains(di))
                    {
                        continue;
                    }

                    string line = table.DataLines[di];
                    // Short-circuiting means the set is only touched for administrative groups,
                    // where it is non-null.
                    if (!omitDuplicateDataRows || seenAdminRows!.Add(line))
                    {
                        mergedDataLines.Add(line);
                    }
                }
            }

            merged.DataLines = mergedDataLines;

            AGSLineSplitter splitter = new();
            // Headers are split from the merged heading line, so they follow the first source; an
            // absent group yields an empty header list.
            merged.Headers = string.IsNullOrEmpty(merged.HeadingLine)
                ? new List<string>()
                : splitter.SplitLine(merged.HeadingLine);

            // Header types and field widths are skipped when the caller opts out or when there is
            // no heading to base them on.
            if (createHeaderTypes && merged.Headers.Count > 0)
            {
                merged.CreateHeaderTypes();
                merged.CalculateFieldWidth();
            }

            return merged;
        }
    }
}
