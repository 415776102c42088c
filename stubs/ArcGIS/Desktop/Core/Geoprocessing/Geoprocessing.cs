// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing): runs
// geoprocessing tools. The stand-in has the tools the add-in runs: CopyFeatures_management and
// CopyRows_management copy a feature class or table of the in-memory geodatabase (a path is
// <folder>.gdb/<name>) into another, with its fields and rows.
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public static class Geoprocessing
    {
        public static IReadOnlyList<string> MakeValueArray(params object[] values) =>
            values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "").ToList();

        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(bool? overwriteoutput = null)
        {
            var envs = new List<KeyValuePair<string, string>>();
            if (overwriteoutput.HasValue)
                envs.Add(new KeyValuePair<string, string>("overwriteoutput", overwriteoutput.Value ? "True" : "False"));
            return envs;
        }

        /// <summary>Runs the tool; its failures come back in the result, a cancelled token throws.</summary>
        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values,
            IEnumerable<KeyValuePair<string, string>> environments = null, CancellationToken? cancellationToken = null,
            GPExecuteToolFlags flags = GPExecuteToolFlags.None)
        {
            var ct = cancellationToken ?? CancellationToken.None;
            var args = values.ToList();
            bool overwrite = environments?.Any(e => e.Key == "overwriteoutput" && e.Value == "True") ?? false;
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                IGPResult result = toolPath switch
                {
                    "CopyFeatures_management" => Copy(args, overwrite, features: true),
                    "CopyRows_management" => Copy(args, overwrite, features: false),
                    _ => new GPResult(new[] { $"Tool {toolPath} is not available." }),
                };
                return result;
            }, ct);
        }

        private static IGPResult Copy(List<string> args, bool overwrite, bool features)
        {
            if (args.Count < 2)
                return new GPResult(new[] { "The input and output datasets are required." });
            try
            {
                var (inGdb, inName) = Split(args[0]);
                var (outGdb, outName) = Split(args[1]);
                using var source = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(inGdb)));
                using var target = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(outGdb)));
                using var input = source.OpenDataset<Table>(inName);
                if (features && input is not FeatureClass)
                    return new GPResult(new[] { $"{args[0]} is not a feature class." });

                bool exists = target.GetDefinitions<TableDefinition>().Concat<Definition>(target.GetDefinitions<FeatureClassDefinition>())
                    .Any(d => string.Equals(d.GetName(), outName, StringComparison.OrdinalIgnoreCase));
                if (exists && !overwrite)
                    return new GPResult(new[] { $"{args[1]} already exists." });

                var builder = new SchemaBuilder(target);
                if (exists)
                    builder.Delete(new TableDescription(target.GetDefinition<TableDefinition>(outName)));
                var system = new[] { "Shape_Length", "Shape_Area" };
                var fields = input.GetDefinition().GetFields()
                    .Where(f => f.FieldType != FieldType.Geometry && !system.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
                    .Select(f => new FieldDescription(f)).ToList();
                if (input is FeatureClass fc && features)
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
                    return new GPResult(builder.ErrorMessages);

                using var output = target.OpenDataset<Table>(outName);
                var names = fields.Where(f => f.FieldType != FieldType.OID).Select(f => f.Name).ToList();
                using var cursor = input.Search(null, false);
                using var insert = output.CreateInsertCursor();
                while (cursor.MoveNext())
                {
                    using var row = cursor.Current;
                    using var buffer = output.CreateRowBuffer();
                    foreach (var name in names)
                        buffer[name] = row[name];
                    if (features && row is Feature feature)
                        buffer[output.GetDefinition() is FeatureClassDefinition od ? od.GetShapeField() : "SHAPE"] = feature.GetShape();
                    insert.Insert(buffer);
                }
                return new GPResult(Array.Empty<string>());
            }
            catch (Exception ex)
            {
                return new GPResult(new[] { ex.Message });
            }
        }

        /// <summary>Splits a dataset path into its geodatabase folder and dataset name.</summary>
        private static (string Gdb, string Name) Split(string path)
        {
            int cut = path.LastIndexOfAny(new[] { '/', '\\' });
            if (cut < 0)
                throw new ArgumentException($"{path} names no workspace.");
            return (path[..cut], path[(cut + 1)..]);
        }
    }
}
