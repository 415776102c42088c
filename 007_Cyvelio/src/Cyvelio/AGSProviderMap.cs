/*
 * Reads survey logging data from the geodatabase that holds a given LOCA feature class, treating
 * every feature class whose name shares the LOCA class's prefix as one group of the same survey.
 * SurveyFeatureClasses finds those sibling classes once and caches them, and the group-name, table
 * and header methods all work from that cached list. GetLogData builds the group's table name,
 * chooses its depth columns with GetFormalDepthColumns, queries one location's rows and returns
 * one depth-sorted LogData per requested header. Units are parsed from field aliases by
 * AliasToUnit, and LOCAIds and GetLogData run their cursor work inside QueuedTask.Run.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
    public class AGSProviderMap : IAGSLogDataProvider
    {
        /// <summary>
        /// The LOCA feature class: its name supplies the survey prefix and the table-name pattern,
        /// and its datastore is the geodatabase from which every group table is opened.
        /// </summary>
        private FeatureClass locaFeatureClass;

        /// <summary>
        /// Cache of the survey's feature classes, including the LOCA class itself; an empty list
        /// means it has not been loaded yet, and once filled it is kept for the life of the object.
        /// </summary>
        private List<GdbItem> _surveItems = new();

        public AGSProviderMap(FeatureClass _locaFeatureClass)
        {
            locaFeatureClass = _locaFeatureClass;
        }

        /// <summary>
        /// Picks the depth column and an optional base column by a fixed order of preference, where
        /// the first match wins and, at each level, a top/base pair is tried before a lone top. For
        /// example, group "GEOL" with headers GEOL_TOP and GEOL_BASE, and no SPEC_ or SAMP_
        /// columns, gives ("GEOL_TOP", "GEOL_BASE"). Matching is exact and case-sensitive.
        /// </summary>
        public static (string? depth_header, string? depth_base_header) GetFormalDepthColumns(string groupname, List<string> headers)
        {
            // depth - base columns in order of preference
            if ((headers.Contains("SPEC_DPTH") && (headers.Contains("SPEC_BASE"))))
                return ("SPEC_DPTH", "SPEC_BASE");
            // A lone SPEC_DPTH wins even when a SAMP_TOP/SAMP_BASE pair is also present.
            if ((headers.Contains("SPEC_DPTH")))
                return ("SPEC_DPTH", null);
            if (headers.Contains("SAMP_TOP") && (headers.Contains("SAMP_BASE")))
                return ("SAMP_TOP", "SAMP_BASE");
            if (headers.Contains("SAMP_TOP"))
                return ("SAMP_TOP", null);
            // Group-specific names are built from groupname, so they are only tried after the
            // SPEC_ and SAMP_ columns.
            string depth_col = groupname + "_TOP";
            string depth_base_col = groupname + "_BASE";
            if (headers.Contains(depth_col) && (headers.Contains(depth_base_col)))
                return (depth_col, depth_base_col);
            if (headers.Contains(depth_col))
                return (depth_col, null);
            depth_col = groupname + "_FROM";
            depth_base_col = groupname + "_TO";
            if (headers.Contains(depth_col) && (headers.Contains(depth_base_col)))
                return (depth_col, depth_base_col);
            if (headers.Contains(depth_col))
                return (depth_col, null);
            // The _DPTH form has no base partner, so it can only give a point depth.
            depth_col = groupname + "_DPTH";
            if (headers.Contains(depth_col))
                return (depth_col, null);
            depth_col = "FGHG_TOP";
            depth_base_col = "FGHG_BASE";
            if (headers.Contains(depth_col) && (headers.Contains(depth_base_col)))
                return (depth_col, depth_base_col);
            if (headers.Contains(depth_col))
                return (depth_col, null);
            depth_col = "IPRG_TOP";
            depth_base_col = "IPRG_BASE";
            if (headers.Contains(depth_col) && (headers.Contains(depth_base_col)))
                return (depth_col, depth_base_col);
            if (headers.Contains(depth_col))
                return (depth_col, null);
            // This level pairs a _DPTH column with a _BASE column rather than _TOP with _BASE.
            depth_col = "IRES_DPTH";
            depth_base_col = "IRES_BASE";
            if (headers.Contains(depth_col) && (headers.Contains(depth_base_col)))
                return (depth_col, depth_base_col);
            if (headers.Contains(depth_col))
                return (depth_col, null);
            // These are tried in list order and never come with a base column.
            List<string> possible_depth_columns = [
                "ISPT_TOP",
                "SCDG_DPTH",
                "DCPG_DPTH"
            ];
            foreach (string n in possible_depth_columns)
                if (headers.Contains(n))
                    return (n, null);
            depth_col = "WSTG_DPTH";
            if (headers.Contains(depth_col))
                return (depth_col, null);
            // No known depth column was found; GetLogData treats this as "no log data".
            return (null, null);
        }

        /// <summary>
        /// Returns the LOCA_ID of every LOCA row as text, in cursor order and with any duplicates
        /// kept. The cursor is recycling, so each row is read and disposed before MoveNext.
        /// </summary>
        public Task<List<string>> LOCAIds()
        {
            return QueuedTask.Run(() =>
            {
                List<string> locas = new();
                // Subfields.
                string sub_fields = "LOCA_ID";
                var queryFilter = new ArcGIS.Core.Data.QueryFilter { SubFields = sub_fields };
                using (RowCursor rowCursor = locaFeatureClass.Search(queryFilter, true))
                {
                    while (rowCursor.MoveNext())
                    {
                        using (Row row = rowCursor.Current)
                        {
                            string locaId = row[sub_fields].ToString();
                            locas.Add(locaId);
                        }
                    }
                }
                return locas;
            });
        }

        /// <summary>
        /// Filters all feature classes in the LOCA class's geodatabase down to those sharing its
        /// prefix (see SameSurvey). The LOCA class itself is included.
        /// </summary>
        private async Task<List<GdbItem>> SurveyFeatureClasses()
        {
            if (_surveItems.Count > 0)
            {
                return _surveItems;
            }
            var all_fc = await GDBInfo.GetFeatureClassItems(locaFeatureClass.GetDatastore() as Geodatabase).ConfigureAwait(false);
            var loca_path = locaFeatureClass.GetName();
            List<GdbItem> items = all_fc.Where(item => SameSurvey(loca_path, item.Name)).ToList();
            _surveItems = items;
            return items;
        }

        public async Task<List<string>> GetGroupNames()
        {
            // Because the cached list includes the LOCA class, "LOCA" appears among the group
            // names; for example, "A_SURVEY_IPRG" gives "IPRG".
            var ss = await SurveyFeatureClasses().ConfigureAwait(false);  // These feature classes have the format [PREFIX]_SURVEY_[LOCA or group name]
            List<string> table_names = ss.Select(t => t.Name).ToList();
            var groups = table_names.Select(t => TableNameToGroupName(t)).ToList();
            return groups;
        }

        public async Task<List<AGSGroup>> GroupDefinitions()
        {
            var ss = await SurveyFeatureClasses().ConfigureAwait(false);  // These feature classes have the format [PREFIX]_SURVEY_[LOCA or group name]
            // The LOCA class is dropped here by its name suffix, so only data groups are defined.
            List<GdbItem> nonLocaTables = ss.Where(table => !table.Name.EndsWith("LOCA")).ToList();
            List<AGSGroup> groups = nonLocaTables.Select(table_name => new AGSGroup
            {
                Name = TableNameToGroupName(table_name.Name),
                Path = table_name.Name,
                fields = table_name.fields
            }).ToList();
            return groups;
        }
        public async Task<AGSGroup> GetTable(string groupname)
        {
            var table_defs = await SurveyFeatureClasses().ConfigureAwait(false);
            // Matches on the "_" + groupname suffix and takes the first match. Name holds the full
            // feature class name, not the short group name that GroupDefinitions uses.
            var fc = table_defs.Find(table => table.Name.EndsWith("_" + groupname)); ;
            AGSGroup fields_list = new AGSGroup()
            {
                Name = fc.Name,
                Path = fc.GDBPath,
                fields = fc.fields,
            };
            return fields_list;
        }
        public async Task<AGSGroup> GetTableFields(string groupname)
        {
            return await GetTable(groupname).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the depth column from the field names, then reads its unit from the matching
        /// field's alias, comparing names without regard to case. For example, an alias of "Depth
        /// (m)" gives "m". It returns an empty string when no depth column is found or the alias
        /// has no parentheses.
        /// </summary>
        public static string GetDepthUnit(string groupName, List<SimpleFieldDescription> fields)
        {
            var fields_no_loca_id = fields.ToList().Select(h => h.name).ToList();
            var (depth_header, _) = GetFormalDepthColumns(groupName, fields_no_loca_id);
            string depth_unit = "";
            string depthCol = depth_header != null ? depth_header : "";
            if (!depthCol.IsNullOrEmpty())
            {
                depth_unit = AliasToUnit(fields.ToList().Find(f => string.Compare(f.name, depthCol, true) == 0).alias);
            }
            return depth_unit;
        }

        public async Task<List<SimpleFieldDescription>> GetHeaderDefs(string groupName)
        {
            var fields_full = await GetTable(groupName).ConfigureAwait(false);
            // Drops the object-ID and geometry fields, so headers cover only attribute columns.
            var fields = fields_full.fields.Where(field => field.type != "OID" && field.type != "Geometry").ToList();
            return fields;
        }
        public List<(string field, string unit)> GetHeaders(List<SimpleFieldDescription> fields)
        {
            // Pairs each field name with the unit parsed from its alias, keeping the order of the
            // fields.
            return fields.Select(f => (f.name, AliasToUnit(f.alias))).ToList();
        }
        public async Task<List<(string field, string unit)>> GetHeaders(string groupName)
        {
            var fields = await GetHeaderDefs(groupName).ConfigureAwait(false);
            return GetHeaders(fields);
        }

        public Task<(string? depth, string? depthBase)> DepthColumnsWithData(string groupName)
        {
            // Returns a completed task holding two empty strings, without looking at the group.
            return Task.FromResult<(string?, string?)>((string.Empty, string.Empty)); //Obsolate
        }

        /// <summary>
        /// Builds the log curves for one location and one group. The depth columns come from all of
        /// the group's attribute fields, but only the requested headers become LogData entries,
        /// each in the same order as headers.
        /// </summary>
        public Task<List<LogData>> GetLogData(string locaId, string groupName, List<string> headers)
        {
            return QueuedTask.Run(async () =>
            {
                // For example, "A_SURVEY_LOCA" with group "IPRG" becomes "A_SURVEY_IPRG". Replace
                // acts on every occurrence of "_LOCA" in the name.
                string tableName = locaFeatureClass.GetName().Replace("_LOCA", "_" + groupName);

                var headers_units = await GetHeaders(groupName);
                var fields_header = headers_units.Select(h => h.field).ToList(); 

                // The depth columns are chosen from the table's own fields, not from the requested
                // headers.
                var (depth_header, depth_base_header) = GetFormalDepthColumns(groupName, fields_header);

                List<string> all_headers = new List<string>(headers);
                LogCategory category = LogCategory.Undefined;
                // When there is no depth column, the task's result is null rather than an empty
                // list.
                if (depth_header == null && depth_base_header == null)
                    return null;
                else if (depth_header != null && depth_base_header != null)
                {
                    // Both inserts go to index 0, so all_headers starts with base, then depth,
                    // then the requested headers. This list is only used to limit the query's
                    // subfields.
                    category = LogCategory.Interval;
                    all_headers.Insert(0, depth_header);
                    all_headers.Insert(0, depth_base_header);
                }
                else if (depth_header != null)
                {
                    category = LogCategory.OccuranceDepth;
                    all_headers.Insert(0, depth_header);
                }
                var datastore = locaFeatureClass.GetDatastore() as Geodatabase;
                List<LogData> result = new();
                using (var logsTable = datastore.OpenDataset<FeatureClass>(tableName))
                {
                    // Get shape field name and type.
                    var tableDefinition = logsTable.GetDefinition();
                    var table_fields = tableDefinition.GetFields();
                    var shapeFieldName = tableDefinition.GetShapeField();
                    var shapeType = tableDefinition.GetShapeType();
                    string shape_field_name = table_fields.ToList().Find(field => field.FieldType == FieldType.Geometry).Name;
                    // Make column data objects.
                    List<AGSColumn> columns = new();
                    // Each requested header gets a column in request order, so the index i in the
                    // row loop below lines up with columns[i].
                    foreach (var header in headers)
                    {
                        // Get data type.
                        var header_field = (table_fields.Where(field => field.Name == header).FirstOrDefault());
                        var field_type = (header_field).FieldType;
                        LogDataMeasurementDataType dataType;
                        // Only these four field types count as numeric; every other type, dates
                        // included, is treated as non-numeric.
                        if ((field_type == FieldType.Integer) || (field_type == FieldType.Single) || (field_type == FieldType.Double) || (field_type == FieldType.SmallInteger))
                        {
                            dataType = LogDataMeasurementDataType.Numeric;
                        }
                        else
                        {
                            // Text or other data type.
                            dataType = LogDataMeasurementDataType.NonNumeric;
                        }
                        AGSColumn column = new AGSColumn(header, dataType);
                        columns.Add(column);
                    }
                    // Where clause.
                    string whereClause = "LOCA_ID = '" + locaId?.Replace("'", "''") + "'";

                    // The geometry field is added to the subfields so that GetShape still returns
                    // a shape when the query is limited to those fields.
                    var all_headers_including_shape = new List<string>(all_headers);
                    all_headers_including_shape.Add(shape_field_name);
                    var commaSeparatedHeaders = string.Join(",", all_headers_including_shape);
                    // Subfields.
                    var queryFilter = new ArcGIS.Core.Data.QueryFilter { WhereClause = whereClause, SubFields = commaSeparatedHeaders };

                    // A non-recycling cursor is used, so each Row is a separate object.
                    using (RowCursor rowCursor = logsTable.Search(queryFilter, false))
                    {
                        while (rowCursor.MoveNext())
                        {
                            using (Row row = rowCursor.Current)
                            {
                                var shape = (row as Feature).GetShape();
                                int count = shape.PointCount;
                                double md1 = 0;
                                double md2 = 0;
                                // For a point, only md1 gets the Z value and md2 stays 0. For any
                                // other geometry type besides the multipoint below, both stay 0.
                                if (shapeType == GeometryType.Point)
                                {
                                    var mp = shape as MapPoint;
                                    md1 = mp.Z;
                                }
                                // For a multipoint, the first two points' Z values are used; a
                                // single-point multipoint repeats its Z value for md2.
                                if (shapeType == GeometryType.Multipoint)
                                {
                                    var points = (shape as Multipoint).Points;
                                    md1 = points[0].Z;
                                    md2 = points.Count == 1 ? md1 : points[1].Z;
                                }
                                var depth = Convert.ToDouble(row[depth_header]);
                                for (int i = 0; i < headers.Count; i++)
                                {
                                    var header_name = headers[i];
                                    var value = row[header_name];
                                    // Null values are skipped, so each column only holds the rows
                                    // where that header has data.
                                    if (value != null)
                                    {
                                        // A point-depth measurement carries one depth and md1.
                                        // Otherwise the interval form also reads the base column
                                        // and carries md2.
                                        if (category == LogCategory.OccuranceDepth)
                                        {
                                            LogDataMeasurement measurement = new LogDataMeasurement(depth, md1, value);
                                            columns[i].logValues.Add(measurement);
                                        }
                                        else
                                        {
                                            var depthBase = Convert.ToDouble(row[depth_base_header]);
                                            LogDataMeasurement measurement = new LogDataMeasurement(depth, depthBase, md1, md2, value);
                                            columns[i].logValues.Add(measurement);
                                        }
                                    }
                                }
                            }
                        }
                        foreach (AGSColumn col in columns)
                        {
                            string header = col.header;
                            LogDataMeasurementDataType dataType = col.dataType;
                            // Measurements are sorted by MD1, with MD2 breaking ties, before each
                            // LogData is built.
                            var orderedMeasurements = col.logValues.OrderBy(v => v.MD1).ThenBy(v => v.MD2).ToList();
                            // The unit comes from the field's alias. A header not found among the
                            // group's fields gets the default tuple, whose unit is null.
                            string unit = GetUnit(header, headers_units);
                            LogData logData = new LogData(locaId, groupName, header, unit, category, dataType, orderedMeasurements);
                            result.Add(logData);
                        }
                    }

                    return result;
                }
            });
        }

        /// <summary>
        /// Does nothing, so the cached feature class list stays as it is.
        /// </summary>
        public void ClearCache()
        {
        }

        /// <summary>
        /// Returns the text between the first '(' and the first ')' of the alias. For example, "Top
        /// depth (m)" gives "m", and an alias without '(' gives an empty string.
        /// </summary>
        public static string AliasToUnit(string alias)
        {
            int start = alias.IndexOf('(');
            if (start == -1)
            {
                return string.Empty;
            }
            int end = alias.IndexOf(')');
            string unit = alias.Substring(start + 1, end - start - 1);
            return unit;
        }

        private static string GetUnit(string header, List<(string field, string unit)> headers_units)
        {
            return headers_units.Find(hu => hu.field == header).unit;
        }


        /// <summary>
        /// Returns the text after the last underscore. For example, "A_SURVEY_IPRG" gives "IPRG",
        /// and a name without an underscore is returned whole.
        /// </summary>
        private static string TableNameToGroupName(string tableName)
        {
            int lastUnderscore = tableName.LastIndexOf('_');
            return tableName.Substring(lastUnderscore + 1);
        }

        private static bool SameSurvey(string locaTableName, string otherTableName)
        {
            // The table names are of the form [PREFIX]_SURVEY_[GROUP NAME] e.g. [PREFIX]_SURVEY_LOCA 
            // or [PREFIX]_SURVEY_IPRG.
            int lastUnderscore = locaTableName.LastIndexOf('_');
            // For example, "A_SURVEY_LOCA" gives the prefix "A_SURVEY". That matches
            // "A_SURVEY_IPRG" and the LOCA class itself, but not "A_SURVEYX_IPRG".
            var locaPrefix = locaTableName.Substring(0, lastUnderscore);
            return otherTableName.StartsWith(locaPrefix + "_");

        }


    }

}
