using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// Scans one AGS text file into its groups. Each group starts at a "GROUP" line, followed by
    /// its "HEADING", "UNIT" and "TYPE" lines and then its "DATA" lines. ReadGroups must run before
    /// any group is queried; until then the scanner holds no groups.
    /// </summary>
    public class AGSTextScanner : IAGSScanner
    {
        private class GroupLines
        {
            public string GroupLine = string.Empty;
            public string HeadingLine = string.Empty;
            public string UnitLine = string.Empty;
            public string TypeLine = string.Empty;
            public int LineNumber;
            public List<string> DataLines = new List<string>();
        }

        private readonly List<string> groupNames_ = new List<string>();
        private readonly Dictionary<string, GroupLines> groups_ = new Dictionary<string, GroupLines>();

        public AGSTextScanner(string filename)
        {
            this.Filename = filename;
        }

        public string Filename { get; }

        /// <summary>
        /// Reads the whole file again, replacing groups read before. Line numbers count from 1. A
        /// line before the first GROUP line, or with another leading descriptor, belongs to no
        /// group. A group name that appears twice keeps the rows of both.
        /// </summary>
        public void ReadGroups()
        {
            groupNames_.Clear();
            groups_.Clear();
            AGSLineSplitter splitter = new AGSLineSplitter();
            GroupLines current = null;
            int lineNumber = 0;
            foreach (string line in File.ReadLines(this.Filename))
            {
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                List<string> fields = splitter.SplitLine(line);
                string descriptor = fields.Count > 0 ? fields[0] : string.Empty;
                if (descriptor == "GROUP")
                {
                    string name = fields.Count > 1 ? fields[1] : string.Empty;
                    if (!groups_.TryGetValue(name, out current))
                    {
                        current = new GroupLines() { GroupLine = line, LineNumber = lineNumber };
                        groups_[name] = current;
                        groupNames_.Add(name);
                    }
                    continue;
                }
                if (current == null)
                {
                    continue;
                }
                switch (descriptor)
                {
                    case "HEADING":
                        current.HeadingLine = line;
                        break;
                    case "UNIT":
                        current.UnitLine = line;
                        break;
                    case "TYPE":
                        current.TypeLine = line;
                        break;
                    case "DATA":
                        current.DataLines.Add(line);
                        break;
                }
            }
        }

        public bool HasDICTGroup()
        {
            return groups_.ContainsKey("DICT");
        }

        /// <summary>
        /// The group names in file order. A new list each call, so a caller may sort it.
        /// </summary>
        public List<string> GroupNames()
        {
            return new List<string>(groupNames_);
        }

        public AGSTableLines GroupRows(string group)
        {
            return this.GroupRows(group, true, true);
        }

        public AGSTableLines GroupRows(string group, bool readData)
        {
            return this.GroupRows(group, readData, true);
        }

        /// <summary>
        /// The group's lines with Headers set; with createHeaderTypes the header types and field
        /// widths are built as well, as MergedAGSScanner does. A group not in the file gives an
        /// empty table.
        /// </summary>
        public AGSTableLines GroupRows(string group, bool readData, bool createHeaderTypes)
        {
            AGSTableLines table = this.GroupRowsNoCheck(group, readData);
            table.ValidateSchema();
            if (createHeaderTypes && table.Headers.Count > 0)
            {
                table.CreateHeaderTypes();
                table.CalculateFieldWidth();
            }
            return table;
        }

        /// <summary>
        /// The group's raw lines only: no headers, header types or field widths. Without readData
        /// the data lines are left empty. A group not in the file gives an empty table.
        /// </summary>
        public AGSTableLines GroupRowsNoCheck(string group, bool readData)
        {
            AGSTableLines table = new AGSTableLines(this.Filename, group);
            if (!groups_.TryGetValue(group, out GroupLines lines))
            {
                table.GroupLine = string.Empty;
                table.HeadingLine = string.Empty;
                table.UnitLine = string.Empty;
                table.TypeLine = string.Empty;
                return table;
            }
            table.GroupLine = lines.GroupLine;
            table.HeadingLine = lines.HeadingLine;
            table.UnitLine = lines.UnitLine;
            table.TypeLine = lines.TypeLine;
            table.TableLineNumberOffset = lines.LineNumber;
            if (readData)
            {
                table.DataLines = new List<string>(lines.DataLines);
            }
            return table;
        }
    }
}
