// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing): runs the
// geoprocessing tools the add-in calls against the in-memory geodatabase. Dataset paths are the
// geodatabase path and the dataset name joined by a separator ('\' or '/'). A tool that fails
// returns a failed result with its message; it does not throw.
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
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
                string message = toolPath.ToLowerInvariant() switch
                {
                    "management.createtable" => CreateTable(args),
                    "management.addfield" => AddField(args),
                    "management.delete" => Delete(args),
                    "copyfeatures_management" => Copy(args, environments, features: true),
                    "copyrows_management" => Copy(args, environments, features: false),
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

        private static Geodatabase Open(string gdbPath) => new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));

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
            public string ReturnValue => string.Empty;
            public IEnumerable<IGPMessage> ErrorMessages => Messages.Where(m => m.Type == GPMessageType.Error);
        }

        /// <summary>The tool's parameter values, as the text the tools take.</summary>
        public static IReadOnlyList<string> MakeValueArray(params object[] arguments) =>
            (arguments ?? Array.Empty<object>()).Select(a => a switch
            {
                null => string.Empty,
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => a.ToString(),
            }).ToList();

        /// <summary>Environment settings given in order; unset (null) ones are left out.</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(params object[] settings) =>
            (settings ?? Array.Empty<object>())
                .Select((value, index) => new KeyValuePair<string, string>(index.ToString(), value?.ToString()))
                .Where(kv => kv.Value != null).ToList();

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
