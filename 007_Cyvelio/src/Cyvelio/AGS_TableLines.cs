/*
 * Holds one group's lines from an AGS file (the group, heading, unit and type rows, then the data
 * rows) and answers questions about them: schema checks, column types and widths, filtering by
 * LOCA_ID, and column or value lookups that report line numbers in the source file. The setup
 * calls depend on each other in order: ValidateSchema fills Headers, CreateHeaderTypes needs
 * Headers, and CalculateFieldWidth needs both Headers and HeaderTypes. AGSDataReader walks the
 * data rows one at a time and parses values with the invariant culture. AGSStandardReader builds
 * the path to a bundled standard dictionary file, which CreateHeaderTypes uses to fill in missing
 * column types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ArcGIS.Desktop.Core;
using static OpenCvSharp.FileStorage;

namespace Cyvelio
{
    /// <summary>
    /// Describes one validation problem found in a group's schema. The message text is only built
    /// when GetErrorMessage is called.
    /// </summary>
    public class AGSValidationError
    {
        public enum VALIDATION_ERROR
        {
            NO_ERROR,
            SCHEMA_MISALIGNED_COLUMNS,
        }

        VALIDATION_ERROR ValidationError;
        public int LineNumber { get; set; }
        public string Group { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Used when no group or line applies, so LineNumber is -1 and Group is empty.
        /// </summary>
        public AGSValidationError(VALIDATION_ERROR validationError, string errMsg)
        {
            this.ValidationError = validationError;
            this.ErrorMessage = errMsg;
            this.LineNumber = -1;
            this.Group = string.Empty;
        }
        public AGSValidationError(VALIDATION_ERROR validationError,string groupName, int lineNumber, string errMsg)
        {
            this.ValidationError = validationError;
            this.ErrorMessage = errMsg;
            this.LineNumber = lineNumber;
            this.Group = groupName;
        }
        /// <summary>
        /// Only SCHEMA_MISALIGNED_COLUMNS produces text, so NO_ERROR gives an empty string. Any
        /// extra ErrorMessage is added after " : ".
        /// </summary>
        public string GetErrorMessage()
        {
            if (this.ValidationError == VALIDATION_ERROR.SCHEMA_MISALIGNED_COLUMNS)
            {
                string sMsg = $"Group {this.Group} at line {this.LineNumber} : The HEADING, UNIT and TYPE rows have different number of columns";
                if (!this.ErrorMessage.IsNullOrEmpty())
                {
                    sMsg += " : "+ this.ErrorMessage;
                }
                return sMsg;
            }
            return string.Empty;
        }
    }
    /// <summary>
    /// The line numbers it reports follow one layout: the group line is at TableLineNumberOffset,
    /// the heading, unit and type rows are at +1, +2 and +3, and data row i is at +4+i.
    /// </summary>
    public class AGSTableLines
    {
        private string filename_;
        /// <summary>
        /// This is static and public, so changing it affects the widths of every table calculated
        /// afterwards.
        /// </summary>
        public static int DefaultStringFieldWidth = 255;
        public AGSTableLines(string filename,string groupname) {
            this.filename_ = filename;
            this.GroupName = groupname;
            this.DataLines = new List<string>();
            this.FieldWidths = new List<int>();
            // An empty splitDataLines means "not split yet". The lookup methods test its Count
            // and, while it is empty, split DataLines again on each call.
            this.splitDataLines = new List<List<string>>();
        }

        /// <summary>
        /// Filled by ValidateSchema from the heading row. Most column lookups below call IndexOf on
        /// it, which gives -1 for an unknown name.
        /// </summary>
        public List<string> Headers;

        public enum HeaderType { Undefined, Numeric, String };

        public List<HeaderType> HeaderTypes;

        public List<LocaIdIndexEntry> Index;

        /// <summary>
        /// Each entry pairs a row's LOCA_ID with its data index plus 4. TableLineNumberOffset is
        /// not added, so for a table at offset 10 the first row is stored as 4, not 14. Headers
        /// must contain LOCA_ID, because ValueAsString(-1) would index the row at -1.
        /// </summary>
        public void CreateIndex()
        {
            AGSDataReader reader = new AGSDataReader(this);
            int locaidx = this.Headers.IndexOf("LOCA_ID");
            this.Index = new List<LocaIdIndexEntry>();
            for (int i = 0, N = reader.RowCount; i < N; i++)
            {
                reader.ReadLine(i);
                // i + 4 counts the four header rows (group, heading, unit, type) in front of the
                // data.
                LocaIdIndexEntry entry = new LocaIdIndexEntry( reader.ValueAsString(locaidx), i + 4);
                this.Index.Add(entry);
            }
        }
        public List<int> FieldWidths;

        /// <summary>
        /// This is the source-file line number of the group line. columnCounts and
        /// DataIndexToLineNumber add 2, 3 and 4+i to it.
        /// </summary>
        public int TableLineNumberOffset;

        public record LineNumberedRow(int linenumber, string row);

        public record LocaIdIndexEntry(string LocaId, int linenumber);

        /// <summary>
        /// This stays null until WhereLocaIdMatches sets it on a filtered copy, where it holds each
        /// kept row's original file line.
        /// </summary>
        public List<int> LineNumbers;
        public string GroupName { get; init; }
        /// <summary>
        /// Numbers every data row first and only then takes the slice, so index and count must fall
        /// inside DataLines or GetRange throws.
        /// </summary>
        public List<LineNumberedRow> GetLineNumberedDataRows(int index, int count)
        {
            List<LineNumberedRow> lines = new List<LineNumberedRow>();
            if (this.LineNumbers == null)
            {
                for (int i = 0; i < this.DataLines.Count; i++)
                {
                    string line = this.DataLines[i];
                    LineNumberedRow row = new LineNumberedRow(this.TableLineNumberOffset+4+i, line);
                    lines.Add(row);
                }
            }else
            {
                // Zip pairs each recorded line number with its row and stops at the shorter list.
                // WhereLocaIdMatches fills both lists in step.
                foreach (var x in this.LineNumbers.Zip(this.DataLines))
                {
                    int linenumber = x.Item1;
                    string line = x.Item2;
                    LineNumberedRow row = new LineNumberedRow(linenumber, line);
                    lines.Add(row);
                }
            }
            return lines.GetRange(index, count);
        }
        /// <summary>
        /// Also sets Headers as a side effect, so it has to run before CreateHeaderTypes,
        /// CreateIndex or any AGSDataReader is made on this table. Only the heading, unit and type
        /// rows are compared here; data rows are checked by columnCounts.
        /// </summary>
        public List<AGSValidationError> ValidateSchema()
        {
            List<AGSValidationError> errors = new List<AGSValidationError>();
            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> headings = splitter.SplitLine(this.HeadingLine);
            this.Headers = headings;
            List<string> types = splitter.SplitLine(this.TypeLine);
            List<string> units = splitter.SplitLine(this.UnitLine);

            if (headings.Count != types.Count || types.Count != units.Count)
            {
                // The reported line is the group line's offset, and no extra message is given.
                AGSValidationError error = new AGSValidationError(AGSValidationError.VALIDATION_ERROR.SCHEMA_MISALIGNED_COLUMNS, this.GroupName, this.TableLineNumberOffset, string.Empty);
                errors.Add(error);
            }
            return errors;
        }
        /// <summary>
        /// Chooses Numeric or String for each column after index 0. Empty types are filled in from
        /// two dictionaries: the standard v4.1.1 dictionary first, then the file's own DICT group.
        /// The file's entry is applied second, so it wins when both have a type.
        /// </summary>
        public void CreateHeaderTypes()
        {
            AGSDICTReader dictReader1 = new AGSDICTReader(this.filename_);
            dictReader1.Headings(this.GroupName);
            AGSDICTReader dictReader2 = AGSStandardReader.CreateDICTReader(AGSStandardReader.AGS_VERSION.VERSION_4_1_1);
            dictReader2.Headings(this.GroupName);
            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> types = splitter.SplitLine(this.TypeLine);
            List<string> units = splitter.SplitLine(this.UnitLine);
            int count = this.Headers.Count;
            // Each slot starts as default(HeaderType), which is Undefined, the first enum member.
            // The loops below start at 1, so column 0 keeps that value.
            this.HeaderTypes = new List<HeaderType>(new HeaderType[count]);
            this.HeaderTypes[0] = HeaderType.Undefined; // LOCA_ID is always the first column and for reasons of legacy is given a String type in our catalog
            // When the three rows line up, the types already in the file are kept and only empty
            // ones are looked up.
            if (this.Headers.Count == types.Count && types.Count == units.Count)
            {
                // Attempt to fill in any missing type and unit attributes.
                for (int i = 1; i < count; i++)
                {
                    string header = this.Headers[i];
                    string type = types[i];
                    string unit = units[i];
                    if (type.IsNullOrEmpty())
                    {
                        // look for the header in the standard dictionary first
                        AGSHeading stdHeading = dictReader2.Heading(this.GroupName, header);
                        if (stdHeading != null && !stdHeading.type.IsNullOrEmpty())
                        {
                            types[i] = stdHeading.type;
                            units[i] = stdHeading.unit;
                        }
                        AGSHeading heading = dictReader1.Heading(this.GroupName, header);
                        if (heading != null && !heading.type.IsNullOrEmpty())
                        {
                            types[i] = heading.type;
                            units[i] = heading.unit;
                        }
                    }
                }
            } else
            {
                // Entirely unreliable. Only use the headers
                types = new List<string>(new string[count]);
                // Index 0 is given placeholder text. The final loop starts at 1 and never reads
                // it.
                types[0] = "TYPE";
                units = new List<string>(new string[count]);
                units[0] = "UNIT";
                for (int i=1;i<count;i++)
                {
                    string header = this.Headers[i];
                    AGSHeading heading = dictReader1.Heading(this.GroupName, header);
                    AGSHeading stdHeading = dictReader2.Heading(this.GroupName, header);
                    if (stdHeading != null && !stdHeading.type.IsNullOrEmpty())
                    {
                        types[i] = stdHeading.type;
                        units[i] = stdHeading.unit;
                    }
                    if (heading != null && !heading.type.IsNullOrEmpty())
                    {
                        types[i] = heading.type;
                        units[i] = heading.unit;
                    }
                }
            }
            // Order of precedence: a LOCA_ID heading is String, a depth-style suffix is Numeric
            // whatever its type, an empty type is String, and otherwise the type's suffix decides.
            // For example, SAMP_TOP is Numeric, type 2DP is Numeric, type 3SF is Numeric, and type
            // X is String.
            for (int i = 1; i < count; i++)
            {
                string heading = this.Headers[i];
                if (heading == "LOCA_ID")
                {
                    this.HeaderTypes[i] = HeaderType.String;
                    continue;
                }
                string type = types[i];
                string unit = units[i];
                if (heading.EndsWith("_DPTH") || heading.EndsWith("_BASE") || heading.EndsWith("_TOP")
                    || heading.EndsWith("_FROM") || heading.EndsWith("_TO"))
                {
                    this.HeaderTypes[i] = HeaderType.Numeric;
                    continue;
                }
                if (string.IsNullOrEmpty(type))
                {
                    this.HeaderTypes[i] = HeaderType.String;
                    continue;
                }
                if (type.EndsWith("DP") || type.EndsWith("SF") || type.EndsWith("SCI"))
                {
                    this.HeaderTypes[i] = HeaderType.Numeric;
                } else
                {
                    this.HeaderTypes[i] = HeaderType.String;
                }
            }
        }
        /// <summary>
        /// Runs only once. If FieldWidths already has entries, they are kept even if the data has
        /// changed since.
        /// </summary>
        public void CalculateFieldWidth()
        {
            int count = this.Headers.Count;
            if (this.FieldWidths.Count() > 0)
            {
                return;
            }
            // String columns start at DefaultStringFieldWidth; every other column, including the
            // Undefined column 0, gets 0.
            List<int> maxlengths = new List<int>(new int[count]);
            for (int i = 0; i<count; i++)
            {
                if (this.HeaderTypes[i] == HeaderType.String)
                {
                    maxlengths[i] = DefaultStringFieldWidth;
                } else
                {
                    maxlengths[i] = 0;
                }
            }
            for (int idx = 0; idx < count; idx++)
            {
                string heading = this.Headers[idx];
                if (this.HeaderTypes[idx] == HeaderType.String)
                {
                    // Max throws on an empty sequence, so a String column needs at least one data
                    // row here. A longest value of 300 characters gives a width of 300; one of 40
                    // characters keeps 255.
                    int max = this.GetDataColumn(heading).Select(x => x.Length).ToList().Max();
                    if (max > DefaultStringFieldWidth)
                    {
                        maxlengths[idx] = max;
                    }
                }
            }
            this.FieldWidths = maxlengths;
        }

        /// <summary>
        /// Returns the types in the order of the headers passed in. Every header must exist in
        /// Headers, because IndexOf gives -1 and HeaderTypes[-1] throws.
        /// </summary>
        public List<HeaderType> HeaderTypesFor ( List<string> headers)
        {
            List<HeaderType> types = new List<HeaderType>();
            foreach (var header in headers)
            {
                int index = this.Headers.IndexOf(header);
                HeaderType headerType = this.HeaderTypes[index];
                types.Add(headerType);
            }
            return types;
        }
        public bool IsEmpty()
        {
            return this.DataLines.Count == 0;
        }
        /// <summary>
        /// Counts the four header rows as well as the data rows, so an empty table has 4 rows.
        /// AGSDataReader.RowCount counts data rows only.
        /// </summary>
        public int RowCount { get { return this.DataLines.Count + 4; } }
        public string GroupLine { get; set; }
        public string HeadingLine { get; set; }
        public string UnitLine { get; set; }
        public string TypeLine { get; set; }
        private List<List<string>> splitDataLines;
        /// <summary>
        /// Fills the cache that WhereLocaIdMatches and GetColumn read, with one split list per data
        /// line in the same order.
        /// </summary>
        private void SplitDataLines()
        {
            splitDataLines = new List<List<string>>();
            AGSLineSplitter splitter = new AGSLineSplitter();
            foreach (string line in this.DataLines)
            {
                List<string> splitline = splitter.SplitLine(line);
                splitDataLines.Add(splitline);
            }
        }
        /// <summary>
        /// Wraps the single id in a list and uses the list overload.
        /// </summary>
        public AGSTableLines WhereLocaIdMatches(string locaId)
        {
            List<string> locaids = new List<string>() { locaId };
            return this.WhereLocaIdMatches(locaids);
        }
        /// <summary>
        /// Returns a shallow copy from MemberwiseClone. It shares Headers, HeaderTypes and
        /// FieldWidths with this table but has its own DataLines, split cache and LineNumbers, so
        /// later lookups on the copy use the cached path.
        /// </summary>
        public AGSTableLines WhereLocaIdMatches(List<string> locaIds)
        {
            AGSTableLines result = this.MemberwiseClone() as AGSTableLines;

            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> headingLine = splitter.SplitLine(this.HeadingLine);
            // The column is found from the raw heading row rather than Headers, so this works even
            // before ValidateSchema has run.
            int locaIdx = headingLine.IndexOf("LOCA_ID");
            List<string> dataLines = this.DataLines;
            List<string> matchedDataLines = new List<string>();
            List<List<string>> splitDataLines = new List<List<string>>();
            List<int> linenumbers = new List<int>();

            // linenumber follows the source line of every data row, matched or not, so the kept
            // rows keep their original positions.
            int linenumber = this.TableLineNumberOffset + 4;

            if (this.splitDataLines.Count == 0)
            {
                for (int linecount = 0; linecount < dataLines.Count; linecount++)
                {
                    string line = dataLines[linecount];
                    foreach (string locaId in locaIds)
                    {
                        // The cheap substring test skips splitting rows that cannot match. The
                        // exact column comparison then rejects ids that only appear inside other
                        // text.
                        if (line.Contains(locaId))
                        {
                            List<string> splitline = splitter.SplitLine(line);
                            // If locaIds lists the same id twice, a matching row is added once for
                            // each copy.
                            if (splitline[locaIdx] == locaId)
                            {
                                matchedDataLines.Add(line);
                                splitDataLines.Add(splitline);
                                linenumbers.Add(linenumber);
                            }
                        }
                    }
                    linenumber++;
                }
            } else
            {
                // This path relies on splitDataLines being in step with DataLines, so the raw line
                // at the same index can be kept alongside its split form.
                for ( int linecount = 0; linecount< this.splitDataLines.Count; linecount++)
                {
                    List<string> splitline = this.splitDataLines[linecount];
                    string lineLocaId = splitline[locaIdx];
                    foreach (string locaId in locaIds)
                    {
                        if (lineLocaId == locaId)
                        {
                            string line = dataLines[linecount];
                            matchedDataLines.Add(line);
                            splitDataLines.Add(splitline);
                            linenumbers.Add(linenumber);
                        }
                    }
                    linenumber++;
                }
            }
            result.DataLines = matchedDataLines;
            result.splitDataLines = splitDataLines;
            result.LineNumbers = linenumbers;
            return result;
        }
        public List<string> DataWhereLocaIdMatches(string locaId)
        {
            return WhereLocaIdMatches(locaId).DataLines;
        }
        public List<string> DataWhereLocaIdMatches(List<string> locaIds)
        {
            return WhereLocaIdMatches(locaIds).DataLines;
        }

        public bool HeaderExists(string header)
        {
            return this.Headers.IndexOf(header) != -1;
        }
        /// <summary>
        /// Looks only at the first data row. A column whose first value is empty returns false even
        /// if later rows have data.
        /// </summary>
        public bool HeaderDataExists(string header)
        {
            if (!this.HeaderExists(header))
            {
                return false;
            }
            if (this.DataLines.Count == 0)
            {
                return false;
            }
            string testline = this.DataLines[0];
            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> line = splitter.SplitLine(testline);
            int idx = this.Headers.IndexOf(header);
            return !line[idx].IsNullOrEmpty();
        }

        public List<string> DataLines { get; set; }
        
        /// <summary>
        /// Each Insert at position 0 pushes the earlier ones down, so the result reads group,
        /// heading, unit, type, then the data rows.
        /// </summary>
        public List<string> Lines()
        {
            List<string> lines = new List<string>(this.DataLines);
            lines.Insert(0, this.TypeLine);
            lines.Insert(0, this.UnitLine);
            lines.Insert(0, this.HeadingLine);
            lines.Insert(0, this.GroupLine);
            return lines;
        }

        /// <summary>
        /// Same layout as Lines(), but only data rows index to index+count-1 are included. GetRange
        /// throws if that range goes past DataLines.
        /// </summary>
        public List<string> Lines(int index, int count)
        {
            List<string> lines = new List<string>(this.DataLines.GetRange(index, count));
            lines.Insert(0, this.TypeLine);
            lines.Insert(0, this.UnitLine);
            lines.Insert(0, this.HeadingLine);
            lines.Insert(0, this.GroupLine);
            return lines;
        }

        public int DataIndexToLineNumber (int dataIndex)
        {
            return this.TableLineNumberOffset + 4 + dataIndex;
        }

        // Returns a list of strings where the first three strings are the heading, unit and type values, followed by the contents

        public List<string> GetColumn(string loca_id, string header)
        {
            // The heading must exist and, for matching rows, the row must be long enough for both
            // columns, or the indexing throws. Rows whose LOCA_ID differs are left out, so the
            // values that follow keep file order but have gaps.
            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> headings = splitter.SplitLine(this.HeadingLine);
            List<string> units = splitter.SplitLine(this.UnitLine);
            List<string> types = splitter.SplitLine(this.TypeLine);
            int loca_idIndex = headings.IndexOf("LOCA_ID");
            int localIndex = headings.IndexOf(header);
            List<string> column = new List<string>();
            column.Add(headings[localIndex]);
            column.Add(units[localIndex]);
            column.Add(types[localIndex]);

            // The cached split rows are used when present, for example on a copy from
            // WhereLocaIdMatches. Otherwise each line is split here.
            if (this.splitDataLines.Count > 0)
            {
                for (int linecount = 0; linecount < this.splitDataLines.Count; linecount++)
                {
                    List<string> splitline = this.splitDataLines[linecount];
                    string locaId = splitline[loca_idIndex];
                    if (locaId == loca_id)
                    {
                        string s_value = splitline[localIndex];
                        column.Add(s_value);
                    }
                }
            }
            else
            {
                foreach (string line in this.DataLines)
                {
                    List<string> splitline = splitter.SplitLine(line);
                    string locaId = splitline[loca_idIndex];
                    if (locaId == loca_id)
                    {
                        string s_value = splitline[localIndex];
                        column.Add(s_value);
                    }
                }
            }
            return column;
        }

        /// <summary>
        /// A short data row, with fewer values than the heading, gives an empty value here; the
        /// import skips such rows when it writes them.
        /// </summary>
        public List<string> GetColumn(string header)
        {
            // Returns one value per data row, in order, after the heading, unit and type entries,
            // so position 3+i belongs to data row i.
            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> headings = splitter.SplitLine(this.HeadingLine);
            List<string> units = splitter.SplitLine(this.UnitLine);
            List<string> types = splitter.SplitLine(this.TypeLine);
            int localIndex = headings.IndexOf(header);
            List<string> column = new List<string>();
            column.Add(headings[localIndex]);
            column.Add(units[localIndex]);
            column.Add(types[localIndex]);
            if (this.splitDataLines.Count > 0)
            {
                for (int linecount = 0; linecount < this.splitDataLines.Count; linecount++)
                {
                    List<string> splitline = this.splitDataLines[linecount];
                    string s_value = localIndex < splitline.Count ? splitline[localIndex] : string.Empty;
                    column.Add(s_value);
                }
            }
            else
            {
                foreach (string line in this.DataLines)
                {
                    List<string> splitline = splitter.SplitLine(line);
                    string s_value = localIndex < splitline.Count ? splitline[localIndex] : string.Empty;
                    column.Add(s_value);
                }
            }
            return column;
        }
        /// <summary>
        /// Drops the first three entries (heading, unit, type) and leaves only the data values.
        /// </summary>
        public List<string> GetDataColumn(string header)
        {
            List<string> column = this.GetColumn(header);
            column = column.GetRange(3, column.Count - 3);
            return column;
        }
        public List<string> GetDataColumn(string loca_id, string header)
        {
            List<string> column = this.GetColumn(loca_id, header);
            column = column.GetRange(3, column.Count - 3);
            return column;
        }
        /// <summary>
        /// Returns the first value for that LOCA_ID. If no row matches, the list is empty and
        /// column[0] throws.
        /// </summary>
        public string GetValue(string loca_id, string header)
        {
            List<string> column = this.GetDataColumn(loca_id, header);
            return column[0];
        }

        /// <summary>
        /// True when every value is null or empty, and also when there are no data rows at all.
        /// </summary>
        public Boolean DataColumnIsEmpty(string header)
        {
            return this.GetDataColumn(header).Where(s => !(string.IsNullOrEmpty(s))).Count() == 0;
        }
        /// <summary>
        /// Finds depth-named columns that have a value in the first data row with all the heading's
        /// fields (a short row is skipped at import), else in row 0. The table must have at least
        /// one data row, or ReadLine(0) fails.
        /// </summary>
        public (string topDepth, string bottomDepth) DepthColumnsWithData()
        {
            // The suffix list is the same one CreateHeaderTypes uses to force a column to Numeric.
            AGSLineSplitter splitter = new AGSLineSplitter();
            List<string> row = splitter.SplitLine(this.HeadingLine);
            List<string> columnlist = new List<string>();
            foreach (string heading in row)
            {
                if (heading.EndsWith("_DPTH") || heading.EndsWith("_BASE") || heading.EndsWith("_TOP") || heading.EndsWith("_FROM") || heading.EndsWith("_TO"))
                {
                    columnlist.Add(heading);
                }
            }
            // FindIndex gives -1 when no row is long enough, and Math.Max then falls back to row
            // 0.
            int first = this.DataLines.FindIndex(line => splitter.SplitLine(line).Count >= row.Count);
            AGSDataReader reader = new AGSDataReader(this);
            reader.ReadLine(Math.Max(first, 0));
            List<string> depthcolumns = new List<string>();
            foreach (string depthcolumn in columnlist)
            {
                // ValueAsString with a name returns empty for an unknown heading, so a depth
                // heading missing from Headers is dropped here.
                if (!reader.ValueAsString(depthcolumn).IsNullOrEmpty())
                {
                    depthcolumns.Add(depthcolumn);
                }
            }
            columnlist = depthcolumns;
            return AGSProviderMap.GetFormalDepthColumns(this.GroupName, columnlist);
        }
        public List<(int linenumber, int columns)> columnCounts()
        {
            List<(int,int)> differences = new List<(int,int)>();
            AGSLineSplitter splitter = new AGSLineSplitter();
            int headerColumnCount = splitter.SplitLine(this.HeadingLine).Count;
            int unitColumnCount = splitter.SplitLine(this.UnitLine).Count;
            if (unitColumnCount != headerColumnCount)
            {
                differences.Add((this.TableLineNumberOffset + 2, unitColumnCount));
            }
            int typeColumnCount = splitter.SplitLine(this.TypeLine).Count;
            if (typeColumnCount != headerColumnCount)
            {
                differences.Add((this.TableLineNumberOffset + 3, typeColumnCount));
            }
            for (int line = 0; line < this.DataLines.Count; line++)
            {
                string dataline = this.DataLines[line];
                int columnCount = splitter.SplitLine(dataline).Count;
                if (columnCount != headerColumnCount)
                {
                    int lineNumber = this.DataIndexToLineNumber(line);
                    differences.Add((lineNumber, columnCount));
                }
            }
            return differences;
        }
    }
    /// <summary>
    /// A cursor over one table's data rows. ReadLine loads a row, and the ValueAs methods then read
    /// from that row until the next ReadLine.
    /// </summary>
    public class AGSDataReader
    {
        private AGSTableLines group_;
        private  List<string> dataLines;
        private List<string> row;
        /// <summary>
        /// Parsing with invariant number formats means '.' is the decimal separator whatever the
        /// machine's culture is.
        /// </summary>
        private System.IFormatProvider provider = System.Globalization.NumberFormatInfo.InvariantInfo;

        public int ColumnCount;
        private AGSLineSplitter splitter;
        public List<string> Headers;
        /// <summary>
        /// The table's Headers must already be set, or the Count calls here fail. ColumnCount is
        /// fixed from the headings, not from any data row.
        /// </summary>
        public AGSDataReader(AGSTableLines group)
        {
            this.splitter = new AGSLineSplitter();
            this.group_ = group;
            this.Headers = group.Headers;
            this.splitter.Allocate(this.Headers.Count);
            this.ColumnCount = this.Headers.Count;
            this.dataLines = group.DataLines;
            this.row = new List<string>(new string[this.ColumnCount]);
        }
        public int RowCount { get { return this.dataLines.Count; } }
        /// <summary>
        /// The index counts data rows only and starts at 0 with no header rows. The returned count
        /// can differ from ColumnCount when a row is short or long.
        /// </summary>
        public int ReadLine(int linenumber)
        {
            string line = this.dataLines[linenumber];
            List<string> rowdata = this.splitter.SplitLineRecycle(line);
            this.row = rowdata;
            return rowdata.Count;
        }

        /// <summary>
        /// NumberStyles.Any also accepts surrounding white space, a sign and an exponent. The
        /// return value is false when the text does not parse.
        /// </summary>
        public bool ValueAsDouble(int column, out double d)
        {
            return double.TryParse(this.row[column], System.Globalization.NumberStyles.Any, this.provider, out d);
        }

        /// <summary>
        /// Unlike ValueAsString(string), an unknown column gives index -1, and the row lookup then
        /// throws.
        /// </summary>
        public bool ValueAsDouble(string column, out double d)
        {
            int idx = this.Headers.IndexOf(column);
            return this.ValueAsDouble(idx, out d);
        }

        public string ValueAsString(int column)
        {
            return this.row[column];
        }
        /// <summary>
        /// An unknown heading returns an empty string instead of throwing.
        /// </summary>
        public string ValueAsString(string column)
        {
            int idx = this.Headers.IndexOf(column);
            if (idx == -1)
            {
                return string.Empty;
            }
            return this.ValueAsString(idx);
        }
        /// <summary>
        /// Creates one coordinate entry per data row, in row order, and reads only the columns that
        /// the two enum choices name. A value that fails to parse is not assigned, so that field
        /// keeps whatever the constructor set. Each named column must be in Headers, because
        /// ValueAsDouble throws for an unknown name.
        /// </summary>
        public List<AGSLocationCoordinates> GetLOCAIdCoordinates(AGSLocationCoordinates.XY_COLUMNS XYColumns, AGSLocationCoordinates.Z_COLUMN ZColumn)
        {
            List<AGSLocationCoordinates> result = new();
            for (int idx = 0, N = this.RowCount; idx < N; idx++)
            {
                _ = this.ReadLine(idx);
                AGSLocationCoordinates coordinates = new(this.ValueAsString("LOCA_ID"), XYColumns, ZColumn);

                if (XYColumns == AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN)
                {
                    bool ok1 = this.ValueAsDouble("LOCA_NATE", out double x);
                    bool ok2 = this.ValueAsDouble("LOCA_NATN", out double y);
                    if (ok1)
                    {
                        coordinates.X = x;
                    }
                    if (ok2)
                    {
                        coordinates.Y = y;
                    }
                }
                if (XYColumns == AGSLocationCoordinates.XY_COLUMNS.LOCA_LOCX_LOCA_LOCY)
                {
                    bool ok1 = this.ValueAsDouble("LOCA_LOCX", out double x);
                    bool ok2 = this.ValueAsDouble("LOCA_LOCY", out double y);
                    if (ok1)
                    {
                        coordinates.X = x;
                    }
                    if (ok2)
                    {
                        coordinates.Y = y;
                    }
                }
                if (ZColumn == AGSLocationCoordinates.Z_COLUMN.LOCA_GL)
                {
                    bool ok3 = this.ValueAsDouble("LOCA_GL", out double z);
                    if (ok3)
                    {
                        coordinates.Z = z;
                    }
                }
                if (ZColumn == AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ)
                {
                    bool ok4 = this.ValueAsDouble("LOCA_LOCZ", out double z);
                    if (ok4)
                    {
                        coordinates.Z = z;
                    }
                }
                result.Add(coordinates);
            }
            return result;
        }
    }
    /// <summary>
    /// Maps each supported dictionary version to a file under the add-in's data\ags folder.
    /// </summary>
    public class AGSStandardReader
    {
        public enum AGS_VERSION { VERSION_4_0_3, VERSION_4_0_4, VERSION_4_1_0, VERSION_4_1_1};

        public static AGSDICTReader CreateDICTReader(AGS_VERSION agsVersion)
        {
            return new AGSDICTReader(Filename(agsVersion));
        }

        /// <summary>
        /// VERSION_4_1_0 maps to the file named v4_1. Any value outside the four cases returns an
        /// empty path.
        /// </summary>
        public static string Filename(AGS_VERSION v)
        {
            if (v == AGS_VERSION.VERSION_4_0_3)
            {
                return GroundModelCore.AddinAssemblyLocation() + @"\data\ags\Standard_dictionary_v4_0_3.ags";
            } else
            {
                if (v == AGS_VERSION.VERSION_4_0_4)
                {
                    return GroundModelCore.AddinAssemblyLocation() + @"\data\ags\Standard_dictionary_v4_0_4.ags";
                } else
                {
                    if (v == AGS_VERSION.VERSION_4_1_0)
                    {
                        return GroundModelCore.AddinAssemblyLocation() + @"\data\ags\Standard_dictionary_v4_1.ags";
                    } else
                    {
                        if (v == AGS_VERSION.VERSION_4_1_1)
                        {
                            return GroundModelCore.AddinAssemblyLocation() + @"\data\ags\Standard_dictionary_v4_1_1.ags";
                        } else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
        }
    }
}
