// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing): runs the
// geoprocessing tools the add-in calls against the in-memory geodatabase. Dataset paths are the
// geodatabase path and the dataset name joined by a separator ('\' or '/'). A tool that fails
// returns a failed result with its message; it does not throw.
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    /// <summary>
    /// Runs a small set of geoprocessing tools in-process against the in-memory geodatabase,
    /// picking each tool by its lowercased toolbox.tool name. ArcGIS Pro instead runs system tools
    /// through its geoprocessing framework. Here the callback and flags arguments are never read,
    /// so no tool events reach the callback and no outputs are added to a map. In Pro, the callback
    /// is told of the tool's events, and the default flags add outputs to the active map.
    /// </summary>
    public static class Geoprocessing
    {
        public static Task<IGPResult> ExecuteToolAsync(
            string toolPath,
            IEnumerable<string> values,
            IEnumerable<KeyValuePair<string, string>> environments = null,
            CancellationToken? cancellationToken = null,
            GPToolExecuteEventHandler callback = null,
            GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            var args = values?.ToList() ?? new List<string>();
            try
            {
                cancellationToken?.ThrowIfCancellationRequested();
                string message = ToolName(toolPath) switch
                {
                    "management.createtable" => CreateTable(args),
                    "management.addfield" => AddField(args),
                    "management.delete" => Delete(args),
                    "management.enableattachments" => EnableAttachments(args),
                    "management.createfeatureclass" => CreateFeatureClass(args),
                    "management.createrasterdataset" => CreateRasterDataset(args, environments),
                    "management.copyraster" => CopyRaster(args),
                    "conversion.rastertopolygon" => RasterToPolygon(args),
                    "management.copyfeatures" => Copy(args, environments, features: true),
                    "management.copyrows" => Copy(args, environments, features: false),
                    _ => throw new NotSupportedException($"The stand-in host has no tool {toolPath}."),
                };
                return Task.FromResult<IGPResult>(new GPResult(false, new GPMessage(GPMessageType.Informative, message)));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Task.FromResult<IGPResult>(new GPResult(true, new GPMessage(GPMessageType.Error, $"{toolPath}: {e.Message}")));
            }
        }

        /// <summary>CreateTable(out_path, out_name): a table with only its object id field.</summary>
        private static string CreateTable(IReadOnlyList<string> args)
        {
            string gdbPath = Arg(args, 0, "out_path"), name = Arg(args, 1, "out_name");
            using var gdb = Open(gdbPath);
            var builder = new SchemaBuilder(gdb);
            // Only out_path and out_name are read here, while ArcGIS Pro's CreateTable also copies
            // the fields of a template table given as the third value.
            builder.Create(new TableDescription(name, Array.Empty<FieldDescription>()));
            if (!builder.Build())
                throw new InvalidOperationException(string.Join("; ", builder.ErrorMessages));
            return $"Created table {name} in {gdbPath}.";
        }

        /// <summary>
        /// AddField(in_table, field_name, field_type, field_precision, field_scale, field_length,
        /// field_alias): existing rows get null in the new field.
        /// </summary>
        private static string AddField(IReadOnlyList<string> args)
        {
            var (gdbPath, tableName) = SplitDatasetPath(Arg(args, 0, "in_table"));
            string fieldName = Arg(args, 1, "field_name");
            FieldType type = Arg(args, 2, "field_type").ToUpperInvariant() switch
            {
                "TEXT" => FieldType.String,
                "SHORT" => FieldType.SmallInteger,
                "LONG" => FieldType.Integer,
                "BIGINTEGER" => FieldType.BigInteger,
                "FLOAT" => FieldType.Single,
                "DOUBLE" => FieldType.Double,
                "DATE" => FieldType.Date,
                "GUID" => FieldType.GUID,
                "BLOB" => FieldType.Blob,
                var other => throw new ArgumentException($"Unknown field type {other}."),
            };
            int length = args.Count > 5 && int.TryParse(args[5], out int l) ? l : 0;
            string alias = args.Count > 6 && !string.IsNullOrEmpty(args[6]) ? args[6] : fieldName;
            using var gdb = Open(gdbPath);
            using var table = gdb.OpenDataset<Table>(tableName);
            table.StoreTable.AddField(new FieldDescription(fieldName, type) { AliasName = alias, Length = length }.ToField());
            return $"Added field {fieldName} to {tableName}.";
        }

        /// <summary>Delete(in_data): the dataset and the relationship classes it takes part in.</summary>
        private static string Delete(IReadOnlyList<string> args)
        {
            var (gdbPath, name) = SplitDatasetPath(Arg(args, 0, "in_data"));
            using var gdb = Open(gdbPath);
            var store = gdb.Store;
            lock (store)
            {
                bool removed = store.Tables.Remove(name) | store.Rasters.Remove(name) | store.Relationships.Remove(name);
                if (!removed)
                    throw new InvalidOperationException($"{name} does not exist in {gdbPath}.");
                foreach (var rel in store.Relationships.Values.Where(r =>
                    string.Equals(r.OriginClass, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.DestinationClass, name, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    store.Relationships.Remove(rel.Name);
                }
            }
            return $"Deleted {name}.";
        }

        // A path starting with "memory" is a memory workspace, named by the rest of the path.
        private static Geodatabase Open(string gdbPath) => gdbPath.StartsWith("memory")
            ? new Geodatabase(new MemoryConnectionProperties(gdbPath.Substring("memory".Length)))
            : new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));

        private static (string gdbPath, string name) SplitDatasetPath(string path)
        {
            int i = path.LastIndexOfAny(new[] { '\\', '/' });
            if (i <= 0)
                throw new ArgumentException($"{path} is not a dataset path.");
            return (path.Substring(0, i), path.Substring(i + 1));
        }

        private static string Arg(IReadOnlyList<string> args, int index, string name) =>
            index < args.Count && !string.IsNullOrEmpty(args[index]) ? args[index] : throw new ArgumentException($"The parameter {name} is missing.");

        private sealed class GPMessage : IGPMessage
        {
            public GPMessage(GPMessageType type, string text) { Type = type; Text = text; }
            public GPMessageType Type { get; }
            public string Text { get; }
        }

        private sealed class GPResult : IGPResult
        {
            public GPResult(bool isFailed, params IGPMessage[] messages) { IsFailed = isFailed; Messages = messages; }
            public bool IsFailed { get; }
            public IEnumerable<IGPMessage> Messages { get; }
            /// <summary>
            /// Always empty in this stub, whereas in ArcGIS Pro it holds the tool's output value,
            /// such as the path of the dataset the tool created.
            /// </summary>
            public string ReturnValue => string.Empty;
            public IEnumerable<IGPMessage> ErrorMessages => Messages.Where(m => m.Type == GPMessageType.Error);
        }

        /// <summary>The tool's parameter values, as the text the tools take.</summary>
        public static IReadOnlyList<string> MakeValueArray(params object[] arguments) =>
            (arguments ?? Array.Empty<object>()).Select(a => a switch
            {
                null => string.Empty,
                bool b => b ? "true" : "false",
                ArcGIS.Core.Geometry.SpatialReference sr => sr.Wkid != 0 ? sr.Wkid.ToString(System.Globalization.CultureInfo.InvariantCulture) : sr.Wkt,
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => a.ToString(),
            }).ToList();

        /// <summary>Environment settings given in order; unset (null) ones are left out.</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(params object[] settings) =>
            (settings ?? Array.Empty<object>())
                .Select((value, index) => new KeyValuePair<string, string>(index.ToString(), value?.ToString()))
                .Where(kv => kv.Value != null).ToList();

        /// <summary>
        /// EnableAttachments(in_dataset): the feature class or table must exist; attachments can
        /// then be added to its rows.
        /// </summary>
        private static string EnableAttachments(IReadOnlyList<string> args)
        {
            var (gdbPath, name) = SplitDatasetPath(Arg(args, 0, "in_dataset"));
            using var gdb = Open(gdbPath);
            // This stub only checks that the dataset opens, while ArcGIS Pro's tool also creates
            // an attachment table and a relationship class linking it to the dataset.
            using var table = gdb.OpenDataset<Table>(name);
            return $"Enabled attachments on {name}.";
        }

        /// <summary>
        /// CreateFeatureclass(out_path, out_name, geometry_type, template, has_m, has_z,
        /// spatial_reference): a feature class with its object id and shape fields; the spatial
        /// reference is a WKID or WKT.
        /// </summary>
        private static string CreateFeatureClass(IReadOnlyList<string> args)
        {
            string gdbPath = Arg(args, 0, "out_path"), name = Arg(args, 1, "out_name");
            var geometryType = (args.Count > 2 ? args[2] : "POLYGON").ToUpperInvariant() switch
            {
                "POINT" => ArcGIS.Core.Geometry.GeometryType.Point,
                "MULTIPOINT" => ArcGIS.Core.Geometry.GeometryType.Multipoint,
                "POLYLINE" => ArcGIS.Core.Geometry.GeometryType.Polyline,
                "POLYGON" => ArcGIS.Core.Geometry.GeometryType.Polygon,
                var other => throw new ArgumentException($"Unknown geometry type {other}."),
            };
            string sr = args.Count > 6 ? args[6] : string.Empty;
            var spatialReference = string.IsNullOrEmpty(sr) ? null
                : int.TryParse(sr, out int wkid) ? ArcGIS.Core.Geometry.SpatialReferenceBuilder.CreateSpatialReference(wkid)
                : ArcGIS.Core.Geometry.SpatialReferenceBuilder.CreateSpatialReference(sr);
            var shape = new ShapeDescription(geometryType, spatialReference)
            {
                HasM = args.Count > 4 && args[4].Equals("ENABLED", StringComparison.OrdinalIgnoreCase),
                HasZ = args.Count > 5 && args[5].Equals("ENABLED", StringComparison.OrdinalIgnoreCase),
            };
            using var gdb = Open(gdbPath);
            var builder = new SchemaBuilder(gdb);
            // The template value (the fourth) is never read here, while ArcGIS Pro's tool copies
            // the template's attribute fields into the new feature class.
            builder.Create(new FeatureClassDescription(name, Array.Empty<FieldDescription>(), shape));
            if (!builder.Build())
                throw new InvalidOperationException(string.Join("; ", builder.ErrorMessages));
            return $"Created feature class {name} in {gdbPath}.";
        }

        /// <summary>"Tool_toolbox" or "toolbox.Tool", as "toolbox.tool".</summary>
        private static string ToolName(string toolPath)
        {
            int i = toolPath.LastIndexOf('_');
            return (i > 0 && !toolPath.Contains('.') ? toolPath.Substring(i + 1) + "." + toolPath.Substring(0, i) : toolPath).ToLowerInvariant();
        }

        // Where MakeEnvironmentArray puts the extent ("xmin ymin xmax ymax") and the cell size, in
        // the order the add-in passes its settings.
        private const string ExtentEnvironment = "7", CellSizeEnvironment = "12";

        /// <summary>
        /// Only 8_BIT_UNSIGNED is accepted in this stub. ArcGIS Pro's raster tools also take other
        /// pixel types, such as 16_BIT_UNSIGNED or 32_BIT_FLOAT, which throw here and so end in a
        /// failed result.
        /// </summary>
        private static RasterPixelType PixelType(string pixelType) => pixelType.ToUpperInvariant() switch
        {
            "8_BIT_UNSIGNED" => RasterPixelType.U8,
            var other => throw new ArgumentException($"Unknown pixel type {other}."),
        };

        private static RasterStore OpenRaster(string path)
        {
            var (gdbPath, name) = SplitDatasetPath(path);
            using var gdb = Open(gdbPath);
            lock (gdb.Store)
                return gdb.Store.Rasters.TryGetValue(name, out var store) ? store : throw new InvalidOperationException($"{name} does not exist in {gdbPath}.");
        }

        private static void AddRaster(string gdbPath, RasterStore store)
        {
            using var gdb = Open(gdbPath);
            lock (gdb.Store)
                gdb.Store.Rasters[store.Name] = store;
        }

        /// <summary>
        /// CreateRasterDataset(out_path, out_name, cellsize, pixel_type, raster_spatial_reference,
        /// number_of_bands, ...): an empty raster over the extent environment, one cell per cell size.
        /// </summary>
        private static string CreateRasterDataset(IReadOnlyList<string> args, IEnumerable<KeyValuePair<string, string>> environments)
        {
            string gdbPath = Arg(args, 0, "out_path"), name = Arg(args, 1, "out_name");
            // Environments here are keyed by their position among MakeEnvironmentArray's
            // arguments, unlike ArcGIS Pro, whose MakeEnvironmentArray takes each setting as a
            // named parameter such as extent or cellSize.
            var env = (environments ?? Array.Empty<KeyValuePair<string, string>>()).ToDictionary(kv => kv.Key, kv => kv.Value);
            double[] Numbers(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var extent = env.TryGetValue(ExtentEnvironment, out var e) ? Numbers(e) : throw new ArgumentException("The extent environment is not set.");
            double cell = Numbers(args.Count > 2 && args[2] != "" ? args[2] : env[CellSizeEnvironment])[0];
            int bands = args.Count > 5 && args[5] != "" ? int.Parse(args[5]) : 1;
            var sr = args.Count > 4 && args[4] != "" ? SpatialReferenceBuilder.CreateSpatialReference(args[4]) : null;
            var store = new RasterStore(name, (int)Math.Round((extent[2] - extent[0]) / cell), (int)Math.Round((extent[3] - extent[1]) / cell), bands,
                EnvelopeBuilderEx.CreateEnvelope(extent[0], extent[1], extent[2], extent[3], sr), PixelType(Arg(args, 3, "pixel_type")), null);
            AddRaster(gdbPath, store);
            return $"Created raster {name} in {gdbPath}.";
        }

        /// <summary>
        /// CopyRaster(in_raster, out_rasterdataset, config_keyword, background_value, nodata_value,
        /// onebit_to_eightbit, colormap_to_RGB, pixel_type, ...): the cells with the given no-data value.
        /// </summary>
        private static string CopyRaster(IReadOnlyList<string> args)
        {
            var source = OpenRaster(Arg(args, 0, "in_raster"));
            var (gdbPath, name) = SplitDatasetPath(Arg(args, 1, "out_rasterdataset"));
            double? noData = args.Count > 4 && double.TryParse(args[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var nd) ? nd : source.NoData;
            var pixelType = args.Count > 7 && args[7] != "" ? PixelType(args[7]) : source.PixelType;
            var copy = new RasterStore(name, source.Width, source.Height, source.Bands.Length, source.Extent, pixelType, noData);
            for (int b = 0; b < source.Bands.Length; b++)
                Array.Copy(source.Bands[b], copy.Bands[b], source.Bands[b].Length);
            AddRaster(gdbPath, copy);
            return $"Copied raster to {name}.";
        }

        /// <summary>
        /// RasterToPolygon(in_raster, out_polygon_features, simplify, raster_field,
        /// create_multipart_features): the cells of each value of the first band, no-data left out,
        /// as polygons with the value in gridcode; MULTIPLE_OUTER_PART makes one feature per value.
        /// The edges follow the cells (no simplification).
        /// </summary>
        private static string RasterToPolygon(IReadOnlyList<string> args)
        {
            var raster = OpenRaster(Arg(args, 0, "in_raster"));
            var (gdbPath, name) = SplitDatasetPath(Arg(args, 1, "out_polygon_features"));
            bool multipart = args.Count > 4 && args[4].Equals("MULTIPLE_OUTER_PART", StringComparison.OrdinalIgnoreCase);
            using var gdb = Open(gdbPath);
            var builder = new SchemaBuilder(gdb);
            builder.Create(new FeatureClassDescription(name, new[] { new FieldDescription("gridcode", FieldType.Integer) },
                new ShapeDescription(GeometryType.Polygon, raster.SpatialReference)));
            if (!builder.Build())
                throw new InvalidOperationException(string.Join("; ", builder.ErrorMessages));

            double cw = raster.Extent.Width / raster.Width, ch = raster.Extent.Height / raster.Height;
            var factory = new NetTopologySuite.Geometries.GeometryFactory();
            var cells = raster.Bands[0];
            using var featureClass = gdb.OpenDataset<FeatureClass>(name);
            foreach (var value in cells.Where(v => v != raster.NoData).Distinct().OrderBy(v => v))
            {
                var squares = new List<NetTopologySuite.Geometries.Geometry>();
                for (int r = 0; r < raster.Height; r++)
                    for (int c = 0; c < raster.Width; c++)
                        if (cells[r * raster.Width + c] == value)
                        {
                            double x = raster.Extent.XMin + c * cw, y = raster.Extent.YMax - (r + 1) * ch;
                            squares.Add(factory.ToGeometry(new NetTopologySuite.Geometries.Envelope(x, x + cw, y, y + ch)));
                        }
                var area = NetTopologySuite.Operation.Union.CascadedPolygonUnion.Union(squares);
                var parts = multipart ? new[] { area } : Enumerable.Range(0, area.NumGeometries).Select(area.GetGeometryN).ToArray();
                foreach (var part in parts)
                {
                    var buffer = featureClass.CreateRowBuffer();
                    buffer["gridcode"] = (int)value;
                    buffer[featureClass.GetDefinition().GetShapeField()] = GeometryEngine.FromNts(part, raster.SpatialReference, GeometryType.Polygon, false);
                    featureClass.CreateRow(buffer).Dispose();
                }
            }
            return $"Converted {raster.Name} to {name}.";
        }

        /// <summary>The environment that lets a tool replace an existing output.</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(bool? overwriteoutput) =>
            overwriteoutput.HasValue
                ? new[] { new KeyValuePair<string, string>("overwriteoutput", overwriteoutput.Value ? "True" : "False") }
                : Array.Empty<KeyValuePair<string, string>>();

        /// <summary>
        /// CopyFeatures(in_features, out_feature_class) and CopyRows(in_rows, out_table): the
        /// dataset's fields and rows into a new feature class or table (CopyRows leaves the shape
        /// out). An existing output is replaced only with the overwriteoutput environment.
        /// </summary>
        private static string Copy(IReadOnlyList<string> args, IEnumerable<KeyValuePair<string, string>> environments, bool features)
        {
            var (inGdb, inName) = SplitDatasetPath(Arg(args, 0, "in_features"));
            var (outGdb, outName) = SplitDatasetPath(Arg(args, 1, "out_feature_class"));
            bool overwrite = environments?.Any(e => e.Key == "overwriteoutput" && e.Value == "True") ?? false;
            using var source = Open(inGdb);
            using var target = Open(outGdb);
            using var input = source.OpenDataset<Table>(inName);
            if (features && input is not FeatureClass)
                throw new InvalidOperationException($"{inName} is not a feature class.");
            var builder = new SchemaBuilder(target);
            bool exists;
            lock (target.Store) exists = target.Store.Tables.ContainsKey(outName);
            if (exists && !overwrite)
                throw new InvalidOperationException($"{outName} already exists in {outGdb}.");
            if (exists)
                builder.Delete(new TableDescription(target.GetDefinition<TableDefinition>(outName)));
            var system = new[] { "Shape_Length", "Shape_Area" };
            var fields = input.GetDefinition().GetFields()
                .Where(f => f.FieldType != FieldType.Geometry && !system.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
                .Select(f => new FieldDescription(f)).ToList();
            if (features && input is FeatureClass fc)
            {
                var def = fc.GetDefinition();
                builder.Create(new FeatureClassDescription(outName, fields,
                    new ShapeDescription(def.GetShapeType(), def.GetSpatialReference()) { HasZ = def.HasZ(), HasM = def.HasM() }));
            }
            else
            {
                builder.Create(new TableDescription(outName, fields));
            }
            if (!builder.Build())
                throw new InvalidOperationException(string.Join("; ", builder.ErrorMessages));
            using var output = target.OpenDataset<Table>(outName);
            var names = fields.Where(f => f.FieldType != FieldType.OID).Select(f => f.Name).ToList();
            int count = 0;
            using var cursor = input.Search(null, false);
            using var insert = output.CreateInsertCursor();
            while (cursor.MoveNext())
            {
                using var row = cursor.Current;
                using var buffer = output.CreateRowBuffer();
                foreach (var name in names)
                    buffer[name] = row[name];
                if (features && row is Feature feature && output is FeatureClass outFc)
                    buffer[outFc.GetDefinition().GetShapeField()] = feature.GetShape();
                insert.Insert(buffer);
                count++;
            }
            return $"Copied {count} rows of {inName} to {outName}.";
        }
    }
}
