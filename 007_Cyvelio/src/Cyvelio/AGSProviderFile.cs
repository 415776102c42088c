/*
 * Reads an AGS text file through a scanner that has split it into groups, and answers queries on
 * it: group names, location ids, field definitions per group, and per-location log series for
 * chosen headings. Every constructor ends in InitScanner, which stores the scanner, its filename,
 * the read settings and two dictionary readers, and starts an empty cache. GetLogData is the main
 * path: it serves headings from the cache where it can, reads the rest from the group rows, turns
 * depths into elevations using a ground level from the LOCA group, fills in missing units from the
 * dictionaries, sorts each series by depth and caches the results. Cached series stay until
 * ClearCache is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
    public class AGSProviderFile : IAGSLogDataProvider
    {
        private AGSTextScanner aGSTextScanner;
        private string filename_;
        private AGSReadSettings ReadSettings;

        private AGSDICTReader stdDictReader;
        /// <summary>
        /// Built in InitScanner from the same filename as the scanner; GetLogData asks it for a
        /// unit before it asks stdDictReader.
        /// </summary>
        private AGSDICTReader fileDictReader;

        /// <summary>
        /// Filled only at the end of GetLogData and emptied only by ClearCache, so a series read
        /// once is reused for the life of this instance.
        /// </summary>
        private Dictionary<string, LogData> logDataCache;

        /// <summary>
        /// Joins the four parts with underscores, e.g. "site.ags", "BH1", "GEOL", "GEOL_TOP" gives
        /// "site.ags_BH1_GEOL_GEOL_TOP".
        /// </summary>
        private string CreateCacheKey(string filename, string locaId, string group, string header)
        {
            return string.Join("_", filename, locaId, group, header);    
        }

        /// <summary>
        /// The AGS 4.1.1 standard dictionary is used, and only ZSignOp is set; the other settings
        /// keep whatever a new AGSReadSettings holds.
        /// </summary>
        public AGSProviderFile(string filename, AGSLocationCoordinates.Z_SIGN_OP zSignOp)
        {    
            AGSReadSettings rs = new AGSReadSettings();
            rs.ZSignOp = zSignOp;     

            AGSTextScanner scanner = new AGSTextScanner(filename);
            // Groups are read here before InitScanner; the constructors that take a scanner use it
            // as given and do not call ReadGroups.
            scanner.ReadGroups();
            AGSDICTReader stdDictReader = AGSStandardReader.CreateDICTReader(AGSStandardReader.AGS_VERSION.VERSION_4_1_1);

            InitScanner(scanner, rs, stdDictReader);
        }

        public AGSProviderFile(string filename, AGSReadSettings readSettings, AGSDICTReader stdDictReader)
        {            
            AGSTextScanner scanner = new AGSTextScanner(filename);
            scanner.ReadGroups();
            InitScanner(scanner, readSettings, stdDictReader);
        }

        /// <summary>
        /// Uses the scanner and dictionary reader as passed in.
        /// </summary>
        public AGSProviderFile(AGSTextScanner scanner, AGSReadSettings readSettings, AGSDICTReader stdDictReader)
        {
            InitScanner(scanner, readSettings, stdDictReader);            
        }

        public AGSProviderFile(AGSTextScanner scanner, AGSReadSettings readSettings)
        {
            AGSDICTReader stdDictReader = AGSStandardReader.CreateDICTReader(AGSStandardReader.AGS_VERSION.VERSION_4_1_1);
            InitScanner(scanner, readSettings, stdDictReader);
        }

        /// <summary>
        /// The filename comes from the scanner, so every constructor ends up with a cache key
        /// prefix and dictionary file that match the scanner's file.
        /// </summary>
        private void InitScanner(AGSTextScanner scanner, AGSReadSettings readSettings, AGSDICTReader stdDictReader)
        {       
            this.aGSTextScanner = scanner;
            this.filename_ = scanner.Filename;

            this.logDataCache = new Dictionary<string, LogData>();

            this.ReadSettings = readSettings;          
            this.fileDictReader = new AGSDICTReader(filename_);

            this.stdDictReader = stdDictReader;
        }

        /// <summary>
        /// Returns the LOCA_ID column of the LOCA group, one entry per row as GetDataColumn yields
        /// it.
        /// </summary>
        public Task<List<string>> LOCAIds()
        {
            List<string> strings = new List<string>();
            var aGSTableLines = aGSTextScanner.GroupRows("LOCA");

            return Task.FromResult(aGSTableLines.GetDataColumn("LOCA_ID"));
        }

        /// <summary>
        /// Builds one field description per heading cell, skipping the "HEADING" marker cell; unit
        /// and type cells are looked up at the same position, so the unit and type lines must have
        /// at least as many cells as the heading line.
        /// </summary>
        public Task<AGSGroup> GetTableFields(string groupname)
        {
            AGSLineSplitter lineSplitter = new AGSLineSplitter();

            var grpLines = aGSTextScanner.GroupRows(groupname, false);
            string groupLine = grpLines.GroupLine;
            string headerLine = grpLines.HeadingLine;
            List<string> splitHeaderLine = lineSplitter.SplitLine(headerLine);

            string unitLine = grpLines.UnitLine;
            List<string> splitUnitLine = lineSplitter.SplitLine(unitLine);
            string typeLine = grpLines.TypeLine;
            List<string> splitTypeLine = lineSplitter.SplitLine(typeLine);

            int numberOfHeaders = splitHeaderLine.Count;
            int numberOfUnits = splitUnitLine.Count;
            int numberOfTypes = splitTypeLine.Count;

            List<SimpleFieldDescription> fieldDescriptions = new List<SimpleFieldDescription>();

            for (int i = 0; i < numberOfHeaders; i++)
            {
                var headerString = splitHeaderLine[i];
                if (headerString == "HEADING")
                    continue;

                var unitString = splitUnitLine[i];
                var name = headerString;
                var typeString = splitTypeLine[i];

                // A unit that is empty or a literal pair of quotes is left out; heading "GEOL_TOP"
                // with unit "m" gives the alias "GEOL_TOP (m)", while name stays "GEOL_TOP".
                if (!string.IsNullOrEmpty(unitString) && unitString != "\"\"")
                {
                    name = headerString + " (" + unitString + ")";
                }

                // The AGS type cell is mapped to a log data type and back to its string form,
                // which becomes the field's type.
                var agsDataType = LogDataMeasurement.AGSStandardToLogDataType(typeString);
                var dataTypeString = LogDataMeasurement.LogDataTypeToString(agsDataType);

                // Every field gets the same length of "255".
                var fieldDesc = new SimpleFieldDescription()
                {
                    alias = name,
                    name = headerString,
                    length = "255",
                    type = dataTypeString,
                };

                fieldDescriptions.Add(fieldDesc);
            }

            // The GdbItem only carries values across; the returned AGSGroup copies its name, path
            // and field list.
            var gdbItem = new GdbItem()
            {
                Name = groupname,
                Type = "Group",
                GDBPath = filename_,
                fields = fieldDescriptions
            };

            return Task.FromResult(new AGSGroup()
            {
                Name = gdbItem.Name,
                Path = gdbItem.GDBPath,
                fields = gdbItem.fields
            });
        }


        /// <summary>
        /// Reads and splits the same lines as GetTableFields, but the returned group carries an
        /// empty field list, with only name and path filled.
        /// </summary>
        public Task<AGSGroup> GetTable(string groupname)
        {
            AGSLineSplitter lineSplitter = new AGSLineSplitter();

            var grpLines = aGSTextScanner.GroupRows(groupname, false);
            string groupLine = grpLines.GroupLine;
            string headerLine = grpLines.HeadingLine;
            List<string> splitHeaderLine = lineSplitter.SplitLine(headerLine);

            string unitLine = grpLines.UnitLine;
            List<string> splitUnitLine = lineSplitter.SplitLine(unitLine);

            string typeLine = grpLines.TypeLine;
            List<string> splitTypeLine = lineSplitter.SplitLine(typeLine);

            int numberOfHeaders = splitHeaderLine.Count;
            int numberOfUnits = splitUnitLine.Count;
            int numberOfTypes = splitTypeLine.Count;

            List <SimpleFieldDescription> fieldDescriptions = new List<SimpleFieldDescription>();          

            var gdbItem = new GdbItem()
            {
                Name = groupname,
                Type = "Group",
                GDBPath = filename_,
                fields = fieldDescriptions
            };

            return Task.FromResult(new AGSGroup()
            {
                Name = gdbItem.Name,
                Path = gdbItem.GDBPath,
                fields = gdbItem.fields
            });
        }

        public Task<List<string>> GetGroupNames()
        {
            List<string> strings = new List<string>();
            strings = aGSTextScanner.GroupNames();
            return Task.FromResult(strings);
        }

        /// <summary>
        /// Awaits GetTableFields once per group name, in the order the scanner lists them, one
        /// after another.
        /// </summary>
        public async Task<List<AGSGroup>> GroupDefinitions()
        {
            List<string> strings = aGSTextScanner.GroupNames();

            List<AGSGroup> groupDefs = new List<AGSGroup>();

            foreach(string groupname in strings)
            {
                AGSGroup group = await GetTableFields(groupname);
                groupDefs.Add(group);
            }

            return groupDefs;
        }

        /// <summary>
        /// Keeps the fields from GetTable whose type is neither "OID" nor "Geometry".
        /// </summary>
        public async Task<List<SimpleFieldDescription>> GetHeaderDefs(string groupName)
        {
           var grpLines = aGSTextScanner.GroupRows(groupName, false);
            var t = await GetTable(groupName);
            var all = t.fields;          

            return all.Where(field => field.type != "OID" && field.type != "Geometry").ToList();
        }

        /// <summary>
        /// Pairs each field's name with the unit AliasToUnit takes from its alias.
        /// </summary>
        public List<(string,string)> GetHeaders(List<SimpleFieldDescription> fields)
        {          
            return fields.Select(f => (f.name, AGSProviderMap.AliasToUnit(f.alias))).ToList();
        }

        public async Task<List <(string, string)>> GetHeaders(string groupName)
        {           
            List<SimpleFieldDescription> fields = await GetHeaderDefs(groupName);
            return GetHeaders(fields);
        }

        /// <summary>
        /// Gives each requested heading its position in allHeaders, or -1 if absent; with
        /// allHeaders ["HEADING","LOCA_ID","GEOL_TOP"] and headers ["GEOL_TOP","X"] the result is
        /// [("GEOL_TOP",2),("X",-1)], and a repeated heading yields its first position.
        /// </summary>
        public static List<(string , int)> HeaderIndices(List<string> allHeaders, List<string> headers)
        {
            List<(string, int)> indices = new List<(string, int)>();
            foreach(var h in headers)
            {
                var index = allHeaders.IndexOf(h);
                indices.Add((h, index));
            }

            return indices;
        }

        /// <summary>
        /// Returns the two depth heading names the group rows report; GetLogData treats a null name
        /// as that depth column being absent.
        /// </summary>
        public Task<(string, string)> DepthColumnsWithData(string groupName)
        {
            var grpLines = aGSTextScanner.GroupRows(groupName);
         
            return Task.FromResult(grpLines.DepthColumnsWithData());
        }

        /// <summary>
        /// Returns one LogData per requested heading for one location, cached ones first and then
        /// those read from the file in column order; null is returned when the group has no depth
        /// column with data.
        /// </summary>
        public async Task<List<LogData>> GetLogData(string locaId, string groupName, List<string> headers)
        {
            List<LogData> logDataList = new List<LogData>();

            List<string> keysMissing = new List<string>();

            foreach(var h in headers)
            {
                // Headings found in the cache go straight into the result; the rest are collected
                // so only they are read from the file.
                string key = CreateCacheKey(filename_, locaId, groupName, h);

                if(logDataCache.ContainsKey(key))
                {
                    var logData = logDataCache[key];
                 
                    logDataList.Add(logData);
                }
                else
                {
                    keysMissing.Add(h);
                }
            }

            // From here on headers holds only the headings not found in the cache.
            headers = keysMissing;

            // When every heading was cached, the group is not scanned at all.
            if(headers.Count ==0)
            {
                return logDataList;
            }

            AGSLineSplitter lineSplitter = new AGSLineSplitter();

            var grpLines = aGSTextScanner.GroupRows(groupName);           
            string headerLine = grpLines.HeadingLine;
            List<string> splitHeaderLine = lineSplitter.SplitLine(headerLine);

            string unitLine = grpLines.UnitLine;
            List<string> splitUnitLine = lineSplitter.SplitLine(unitLine);

            string typeLine = grpLines.TypeLine;
            List<string> splitTypeLine = lineSplitter.SplitLine(typeLine);

           // Requested headings not in this group give index -1 and are left out.
           var headersGroupIndices = headers.Select(h => splitHeaderLine.IndexOf(h)).Where(idx => idx >= 0).ToList();

            // Keeps only the rows whose location id matches, so the row loop below sees one
            // location.
            grpLines = grpLines.WhereLocaIdMatches(locaId);
           
            // Stays 0 when no Z column is chosen, the value does not parse, or ZSignOp matches
            // none of the four cases, so elevations then equal negated depths.
            double loca_gl = 0;

            var headers_skipfirst = true;
            var locaGroupLines = aGSTextScanner.GroupRows("LOCA", headers_skipfirst);
            if (ReadSettings.ZColumn != AGSLocationCoordinates.Z_COLUMN.NULL_AND_USE_DEFAULT)
            {
                // LOCA_GL is read by default and replaced by LOCA_LOCZ when that column is chosen.
                var zvalueStr = locaGroupLines.GetValue(locaId, "LOCA_GL");
                if (ReadSettings.ZColumn == AGSLocationCoordinates.Z_COLUMN.LOCA_GL)
                {
                    zvalueStr = locaGroupLines.GetValue(locaId, "LOCA_GL");
                }
                if (ReadSettings.ZColumn == AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ)
                {
                    zvalueStr = locaGroupLines.GetValue(locaId, "LOCA_LOCZ");
                }
                // Parsing with the invariant culture reads "12.5" the same way on any machine
                // locale.
                var invariant = System.Globalization.NumberFormatInfo.InvariantInfo;
                double zvalue = 0;
                if (double.TryParse(zvalueStr, System.Globalization.NumberStyles.Any, invariant, out zvalue))
                {
                    // For a value of 12.5, NORMAL gives 12.5, SET_NEGATIVE -12.5, SET_POSITIVE
                    // 12.5 and FLIP -12.5; for -3 they give -3, -3, 3 and 3.
                    if (ReadSettings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.NORMAL)
                    {
                        loca_gl = zvalue;
                    }
                    if (ReadSettings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.SET_NEGATIVE)
                    {
                        loca_gl = -Math.Abs(zvalue);
                    }
                    if (ReadSettings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.SET_POSITIVE)
                    {
                        loca_gl = Math.Abs(zvalue);
                    }
                    if (ReadSettings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.FLIP)
                    {
                        loca_gl = -zvalue;
                    }
                }
            }

            var headerLines = splitHeaderLine;

            (string md1Header, string md2Header) = await DepthColumnsWithData(groupName);
            // Both depth columns give a depth interval, only the first gives single depths, only
            // the second gives Y_Elevation_Interval; with neither, null is returned and any cached
            // series already gathered are dropped.
            LogCategory logDateSource = LogCategory.Y_only;
            if (md1Header == null && md2Header == null)
            {
                return null;
            }
            if (md1Header != null && md2Header != null)
            {
                logDateSource = LogCategory.Y_Depth_interval;
            }
            else if (md1Header != null)
            {
                logDateSource = LogCategory.Y_only;
            }
            else if (md2Header != null)
            {
                logDateSource = LogCategory.Y_Elevation_Interval;
            }

            //Find Data Index value for header

            (int md1, int md2) mdIndex = (-1, -1);
            // IndexOf on a null name yields -1, so an absent depth column gets index -1.
            mdIndex.md1 = splitHeaderLine.IndexOf(md1Header);
            mdIndex.md2 = splitHeaderLine.IndexOf(md2Header);
            
            //access the lines
            AGSDataReader dataReader = new AGSDataReader(grpLines);
            List<AGSTableLines.HeaderType> headerTypes = grpLines.HeaderTypes;
            var numberDataLines = dataReader.RowCount;
            var numberOfHeaders = headers.Count;

            // One list per heading column, indexed by column position, so the same index addresses
            // headerValues, headerTypes and splitHeaderLine.
            List<LogDataMeasurement>[] headerValues = new List<LogDataMeasurement>[splitHeaderLine.Count];
            for (int i = 0; i < splitHeaderLine.Count; i++)
            {
                headerValues[i] = new List<LogDataMeasurement>();
            }

            for (int line = 0; line < numberDataLines; line++)
            {
                // Loads the row so the ValueAs calls below read from it.
                dataReader.ReadLine(line);

                double md1Value = 0;
                double md2Value = 0;

                object value = null;

                if (logDateSource == LogCategory.Y_only)
                {
                    double val;                  
                    dataReader.ValueAsDouble(mdIndex.md1, out val);
                    md1Value = val;
                }

                if (logDateSource == LogCategory.Y_Depth_interval)
                {
                    double val;
                    dataReader.ValueAsDouble(mdIndex.md1, out val);
                    md1Value = val;
                    dataReader.ValueAsDouble(mdIndex.md2, out val);
                    md2Value = val;
                }

                foreach (var warehouseIndex in headersGroupIndices)
                {
                    var header = splitHeaderLine[warehouseIndex];

                    // Depth columns supply the position of each measurement, not a series of their
                    // own.
                    if (header == md1Header || header == md2Header)
                        continue;

                    var headerType = headerTypes[warehouseIndex];

                    if (headerType == AGSTableLines.HeaderType.Numeric)
                    {
                        double val;
                        
                        dataReader.ValueAsDouble(warehouseIndex, out val);
                        value = val;
                    }
                    if (headerType == AGSTableLines.HeaderType.String)
                    {
                        value = dataReader.ValueAsString(warehouseIndex);
                    }

                    // Depth is subtracted from the ground level; with loca_gl 12.5 and an interval
                    // from 2.0 to 3.5 this gives 10.5 and 9.0.
                    double md1 = loca_gl - md1Value;
                    double md2 = loca_gl - md2Value;

                    var values = headerValues[warehouseIndex];
                    if (logDateSource == LogCategory.Y_only)
                    {
                        LogDataMeasurement logDataMeasurement = new LogDataMeasurement(md1Value, md1, value);
                        values.Add(logDataMeasurement);
                    }

                    if (logDateSource == LogCategory.Y_Depth_interval)
                    {
                        LogDataMeasurement logDataMeasurement = new LogDataMeasurement(md1Value,md2Value, md1, md2, value);
                        values.Add(logDataMeasurement);
                    }
                }
            }

            // Sorting by MD1 and then MD2 orders each series by depth, whatever the row order in
            // the file.
            for (int i = 0; i < headerValues.Length; i++)
            {
                if (headerValues[i] != null)
                {
                    headerValues[i] = headerValues[i].OrderBy(v => v.MD1).ThenBy(v => v.MD2).ToList();
                }
            }

            // Walks columns rather than requested headings, so each requested heading found in the
            // group gives one LogData, in column order.
            for (int i = 0; i < splitHeaderLine.Count; i++)
            {
                var header = splitHeaderLine[i];
                if (headers.IndexOf(header) == -1)
                    continue;

                var unitLineString = splitUnitLine[i];

                var typeLineString = splitTypeLine[i];

                //Correct missing units
                if (unitLineString.IsNullOrEmpty())
                {
                    // The file's own dictionary is asked first for a unit missing from the unit
                    // line.
                    var headingDef = this.fileDictReader.Heading(groupName, header);
                    if (headingDef != null)
                    {
                        unitLineString = headingDef.unit;
                    }
                }

                // The standard dictionary is asked only if the unit is still empty after the file
                // dictionary.
                if (unitLineString.IsNullOrEmpty())
                {
                    var headingDef = this.stdDictReader.Heading(groupName, header);
                    if (headingDef != null)
                    {
                        unitLineString = headingDef.unit;
                    }
                }

                List<LogDataMeasurement>  values = headerValues[i];

                // Numeric columns give a numeric series; every other column type gives a string
                // series.
                if (grpLines.HeaderTypes[i] == AGSTableLines.HeaderType.Numeric)
                {
                    LogData logDataNumeric = new LogData(locaId, groupName, header, unitLineString, logDateSource, LogDataMeasurementDataType.Numeric, values);
                    logDataList.Add(logDataNumeric);
                }
                else
                {
                    LogData logDataNumeric = new LogData(locaId, groupName, header, unitLineString, logDateSource, LogDataMeasurementDataType.String, values);
                    logDataList.Add(logDataNumeric);
                }
            }

            // Every entry in the result is stored, including those taken from the cache, which are
            // written back under their key.
            foreach(var kv in logDataList)
            {               
                string key = CreateCacheKey(filename_, kv.LogId, kv.Group, kv.Header);

                logDataCache[key] = kv;
            }

            return logDataList;
        }

        /// <summary>
        /// After this the next GetLogData call reads every heading from the file again.
        /// </summary>
        public void ClearCache()
        {
            this.logDataCache.Clear();
        }
    }
}
