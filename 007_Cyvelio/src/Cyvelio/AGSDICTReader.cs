using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// Reads the DICT group of an AGS file (a data file's own DICT rows, or a standard dictionary
    /// file) and answers the type, unit and description of a group's headings. The file is read on
    /// first use; a file without a DICT group defines no headings.
    /// </summary>
    public class AGSDICTReader
    {
        private readonly string filename_;
        private List<AGSDICTRecord> records_;

        public AGSDICTReader(string filename)
        {
            // The add-in builds its paths with '\' separators; they are turned into this
            // system's separator, which leaves them as they are on Windows.
            this.filename_ = filename.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The HEADING records of the group, in file order.
        /// </summary>
        public List<AGSHeading> Headings(string groupName)
        {
            return this.Records()
                .Where(r => r.DICT_TYPE == "HEADING" && r.DICT_GRP == groupName)
                .Select(r => new AGSHeading(r.DICT_HDNG, r.DICT_UNIT, r.DICT_DTYP, r.DICT_DESC))
                .ToList();
        }

        /// <summary>
        /// The first HEADING record of the group with that heading, or null.
        /// </summary>
        public AGSHeading Heading(string groupName, string heading)
        {
            AGSDICTRecord r = this.Records().Find(r => r.DICT_TYPE == "HEADING" && r.DICT_GRP == groupName && r.DICT_HDNG == heading);
            return r == null ? null : new AGSHeading(r.DICT_HDNG, r.DICT_UNIT, r.DICT_DTYP, r.DICT_DESC);
        }

        private List<AGSDICTRecord> Records()
        {
            if (this.records_ != null)
            {
                return this.records_;
            }
            List<AGSDICTRecord> records = new List<AGSDICTRecord>();
            AGSTextScanner scanner = new AGSTextScanner(this.filename_);
            scanner.ReadGroups();
            if (scanner.HasDICTGroup())
            {
                // A heading the DICT group lacks, or a short row, reads as an empty value.
                AGSDataReader dict = new AGSDataReader(scanner.GroupRows("DICT", true, false));
                string V(string h) => dict.ValueAsString(h);
                for (int i = 0; i < dict.RowCount; i++)
                {
                    dict.ReadLine(i);
                    records.Add(new AGSDICTRecord(V("HEADING"), V("DICT_TYPE"), V("DICT_GRP"), V("DICT_HDNG"), V("DICT_STAT"),
                        V("DICT_DTYP"), V("DICT_DESC"), V("DICT_UNIT"), V("DICT_EXMP"), V("DICT_PGRP"), V("DICT_REM")));
                }
            }
            this.records_ = records;
            return records;
        }
    }
}
