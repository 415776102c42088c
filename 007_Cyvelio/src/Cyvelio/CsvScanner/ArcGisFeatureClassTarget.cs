#nullable enable

using System.Globalization;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.Metadata;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Writes a scanned CSV or LAS file into a file geodatabase: a feature class when the geometry
/// config has coordinates, a non-spatial table otherwise. One field per scanned column, plus a
/// WellId field when the options carry a well id. Rows whose resolved anomaly action is SkipRow, or
/// whose X/Y/Z do not parse, are left out and listed in <see cref="ImportResult.SkippedLines"/>.
/// The feature class's Z unit is recorded in the dataset metadata.
///
/// Runs inside QueuedTask (the geodatabase API is used on the MCT).
/// </summary>
public sealed class ArcGisFeatureClassTarget : ICsvImportTarget
{
    private const string WellIdFieldName = "WellId";
    private const int ProgressEvery = 1000;

    private readonly IMetadataService _metadataService;

    public ArcGisFeatureClassTarget(IMetadataService metadataService)
    {
        _metadataService = metadataService;
    }

    public Task<ImportResult> WriteAsync(
        ScanResult scan,
        FieldMap fieldMap,
        GeometryConfig geometry,
        ImportOptions options,
        IProgress<ImportProgress>? progress,
        CancellationToken ct = default)
    {
        return QueuedTask.Run(() =>
        {
            try
            {
                return Write(scan, fieldMap, geometry, options, progress, ct);
            }
            catch (OperationCanceledException)
            {
                return new ImportResult(false, null, 0, 0, "Import cancelled.");
            }
            catch (Exception ex)
            {
                return new ImportResult(false, null, 0, 0, ex.Message);
            }
        });
    }

    private ImportResult Write(
        ScanResult scan,
        FieldMap fieldMap,
        GeometryConfig geometry,
        ImportOptions options,
        IProgress<ImportProgress>? progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        progress?.Report(new ImportProgress("Creating table", 0, 0));

        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(options.TargetGdbPath)));
        bool spatial = geometry.Kind != GeometryKind.None;
        // Z-aware when a Z column or a fixed Z gives each point its height.
        bool hasZ = geometry.Kind is GeometryKind.XYZ or GeometryKind.ZOnly || options.FixedZ is not null;

        string? name = PrepareName(gdb, options.TargetFeatureClassName, options.OnCollision);
        string path = options.TargetGdbPath + "\\" + (name ?? options.TargetFeatureClassName);
        if (name is null)
        {
            // Skip: the existing table stays and nothing is written.
            return new ImportResult(true, path, 0, scan.DataRows.Count, null);
        }

        if (!Exists(gdb, name))
            CreateSchema(gdb, name, scan, geometry, options, spatial, hasZ);

        var nulls = options.NullMarker is { } marker ? NullMarkerSet.Default.With(marker) : NullMarkerSet.Default;
        var skipped = new List<SkippedLineRecord>();
        int inserted;
        using (Table table = gdb.OpenDataset<Table>(name))
        {
            inserted = spatial && geometry.OutputGeometryKind != OutputGeometryKind.Points
                ? InsertGroups(table, scan, fieldMap, geometry, options, nulls, hasZ, skipped, progress, ct)
                : InsertRows(table, scan, fieldMap, geometry, options, nulls, spatial, hasZ, skipped, progress, ct);
        }

        if (spatial && _metadataService is not null)
        {
            // The import's Z unit goes with the dataset, so later readers know what Z means.
            DatasetKey key = DatasetKeys.FromOutputPath(path);
            var metadata = _metadataService.Get(key) as GenericFeatureClassMetadata ?? new GenericFeatureClassMetadata();
            metadata.HasZ = hasZ;
            metadata.ZUnit = geometry.ZUnit;
            _metadataService.Set(key, metadata);
            _metadataService.Save();
        }

        progress?.Report(new ImportProgress("Done", inserted, inserted));
        return new ImportResult(true, path, inserted, skipped.Count, null) { SkippedLines = skipped };
    }

    /// <summary>
    /// The name to write under, after the collision action: null for Skip when the name is taken;
    /// Overwrite deletes the existing table; Rename finds the first free "name_N"; Append reuses it.
    /// </summary>
    private static string? PrepareName(Geodatabase gdb, string name, CollisionAction action)
    {
        if (!Exists(gdb, name)) return name;
        switch (action)
        {
            case CollisionAction.Skip:
                return null;
            case CollisionAction.Overwrite:
                using (var def = gdb.GetDefinition<TableDefinition>(name))
                {
                    var builder = new SchemaBuilder(gdb);
                    builder.Delete(new TableDescription(def));
                    if (!builder.Build())
                        throw new InvalidOperationException(string.Join("; ", builder.ErrorMessages));
                }
                return name;
            case CollisionAction.Rename:
                int n = 1;
                while (Exists(gdb, $"{name}_{n}")) n++;
                return $"{name}_{n}";
            default:
                return name;
        }
    }

    private static bool Exists(Geodatabase gdb, string name)
    {
        try
        {
            using var def = gdb.GetDefinition<TableDefinition>(name);
            return def is not null;
        }
        catch
        {
            return false;
        }
    }

    private static void CreateSchema(Geodatabase gdb, string name, ScanResult scan, GeometryConfig geometry,
        ImportOptions options, bool spatial, bool hasZ)
    {
        var fields = scan.Columns
            .Select(c => new FieldDescription(c.SanitizedFieldName, FieldTypeOf(c.Type))
            {
                AliasName = c.Alias,
                Length = c.Type == InferredType.String ? Math.Max(255, c.MaxObservedTextLength ?? 0) : 0,
            })
            .ToList();
        if (options.WellId is not null
            && !fields.Any(f => string.Equals(f.Name, WellIdFieldName, StringComparison.OrdinalIgnoreCase)))
        {
            fields.Add(FieldDescription.CreateStringField(WellIdFieldName, 255));
        }

        var builder = new SchemaBuilder(gdb);
        if (spatial)
        {
            var shape = new ShapeDescription(ShapeTypeOf(geometry.OutputGeometryKind), SpatialReferenceOf(geometry.SpatialReferenceWkid))
            {
                HasZ = hasZ,
            };
            builder.Create(new FeatureClassDescription(name, fields, shape));
        }
        else
        {
            builder.Create(new TableDescription(name, fields));
        }
        if (!builder.Build())
            throw new InvalidOperationException($"Creating {name} failed: " + string.Join("; ", builder.ErrorMessages));
    }

    private static int InsertRows(Table table, ScanResult scan, FieldMap fieldMap, GeometryConfig geometry, ImportOptions options,
        NullMarkerSet nulls, bool spatial, bool hasZ, List<SkippedLineRecord> skipped, IProgress<ImportProgress>? progress,
        CancellationToken ct)
    {
        SpatialReference? sr = spatial ? SpatialReferenceOf(geometry.SpatialReferenceWkid) : null;
        string? shapeField = spatial ? ((FeatureClass)table).GetDefinition().GetShapeField() : null;
        using var buffer = table.CreateRowBuffer();
        using var cursor = table.CreateInsertCursor();
        int inserted = 0;
        foreach (var (i, line, action) in RowsToWrite(scan, fieldMap, "Writing rows", skipped, progress, ct))
        {
            IReadOnlyList<string> row = scan.DataRows[i];
            if (spatial)
            {
                if (!TryPoint(row, line, geometry, options, scan.DecimalSeparator, hasZ, sr!, skipped, out MapPoint point))
                    continue;
                buffer[shapeField!] = point;
            }

            FillAttributes(buffer, scan, row, line, action, fieldMap, options, nulls);
            cursor.Insert(buffer);
            inserted++;
        }
        cursor.Flush();
        return inserted;
    }

    /// <summary>
    /// Grouped output: rows are grouped by the raw text of the group-by column (ordinal, in file
    /// order) and each group becomes one multipoint, polyline or polygon carrying the attributes of
    /// its first row. A group with too few points for its shape is skipped.
    /// </summary>
    private static int InsertGroups(Table table, ScanResult scan, FieldMap fieldMap, GeometryConfig geometry, ImportOptions options,
        NullMarkerSet nulls, bool hasZ, List<SkippedLineRecord> skipped, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        SpatialReference sr = SpatialReferenceOf(geometry.SpatialReferenceWkid);
        var groups = new Dictionary<string, (int FirstIndex, List<int> Lines, List<MapPoint> Points)>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var (i, line, _) in RowsToWrite(scan, fieldMap, "Grouping rows", skipped, progress, ct))
        {
            IReadOnlyList<string> row = scan.DataRows[i];
            if (!TryPoint(row, line, geometry, options, scan.DecimalSeparator, hasZ, sr, skipped, out MapPoint point))
                continue;

            string key = geometry.GroupByColumnIndex is int g && g < row.Count ? row[g] : "";
            if (!groups.TryGetValue(key, out var group))
            {
                group = (i, new List<int>(), new List<MapPoint>());
                groups[key] = group;
                order.Add(key);
            }
            group.Lines.Add(line);
            group.Points.Add(point);
        }

        int minimum = geometry.OutputGeometryKind switch
        {
            OutputGeometryKind.Polyline => 2,
            OutputGeometryKind.Polygon => 3,
            _ => 1,
        };
        string shapeField = ((FeatureClass)table).GetDefinition().GetShapeField();
        using var buffer = table.CreateRowBuffer();
        using var cursor = table.CreateInsertCursor();
        int inserted = 0;
        foreach (string key in order)
        {
            var (firstIndex, lines, points) = groups[key];
            if (points.Count < minimum)
            {
                foreach (int line in lines)
                    skipped.Add(new SkippedLineRecord(line, geometry.GroupByColumnIndex ?? -1,
                        $"Group '{key}' has {points.Count} point(s); a {geometry.OutputGeometryKind} needs {minimum}"));
                continue;
            }

            buffer[shapeField] = geometry.OutputGeometryKind switch
            {
                OutputGeometryKind.Polyline => PolylineBuilderEx.CreatePolyline(points, sr),
                OutputGeometryKind.Polygon => PolygonBuilderEx.CreatePolygon(points, sr),
                _ => (Geometry)MultipointBuilderEx.CreateMultipoint(points, sr),
            };
            int firstLine = LineOf(scan, firstIndex);
            FillAttributes(buffer, scan, scan.DataRows[firstIndex], firstLine, ActionOf(fieldMap, firstLine), fieldMap, options, nulls);
            cursor.Insert(buffer);
            inserted += lines.Count;
        }
        cursor.Flush();
        return inserted;
    }

    /// <summary>
    /// The data rows to write, by index with their file line and action. Every
    /// <see cref="ProgressEvery"/> rows it checks for cancellation and reports the phase; a row
    /// whose action is SkipRow is listed as skipped instead.
    /// </summary>
    private static IEnumerable<(int Index, int Line, AnomalyAction? Action)> RowsToWrite(ScanResult scan, FieldMap fieldMap,
        string phase, List<SkippedLineRecord> skipped, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        for (int i = 0; i < scan.DataRows.Count; i++)
        {
            if (i % ProgressEvery == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ImportProgress(phase, i, scan.DataRows.Count));
            }

            int line = LineOf(scan, i);
            AnomalyAction? action = ActionOf(fieldMap, line);
            if (action == AnomalyAction.SkipRow)
            {
                skipped.Add(new SkippedLineRecord(line, -1, "SkipRow chosen"));
                continue;
            }
            yield return (i, line, action);
        }
    }

    private static bool TryPoint(IReadOnlyList<string> row, int line, GeometryConfig geometry, ImportOptions options, char decimalSeparator,
        bool hasZ, SpatialReference sr, List<SkippedLineRecord> skipped, out MapPoint point)
    {
        point = null!;
        if (!ImportPredictor.CoordinatesBuild(row, geometry, options, decimalSeparator, out double x, out double y, out double z))
        {
            // Built again for the reason; a row too short for its coordinate columns has none.
            string reason = "Row is too short for its coordinate columns";
            int column = -1;
            if (FitsColumns(row, geometry)
                && !CoordinateBuilder.TryBuild(row, geometry, options, decimalSeparator, out _, out _, out _, out column, out string failReason))
            {
                reason = failReason;
            }
            skipped.Add(new SkippedLineRecord(line, column, reason));
            return false;
        }

        point = hasZ ? MapPointBuilderEx.CreateMapPoint(x, y, z, sr) : MapPointBuilderEx.CreateMapPoint(x, y, sr);
        return true;
    }

    private static bool FitsColumns(IReadOnlyList<string> row, GeometryConfig g) =>
        (g.XColumnIndex ?? -1) < row.Count && (g.YColumnIndex ?? -1) < row.Count && (g.ZColumnIndex ?? -1) < row.Count;

    /// <summary>
    /// Sets every column's field from the row. A null marker or a missing cell gives null; a value
    /// that does not fit the field type follows the line's action: Insert writes the inserted value
    /// (or the raw text) when that fits, anything else writes null.
    /// </summary>
    private static void FillAttributes(RowBuffer buffer, ScanResult scan, IReadOnlyList<string> row, int line, AnomalyAction? action,
        FieldMap fieldMap, ImportOptions options, NullMarkerSet nulls)
    {
        foreach (ColumnSpec column in scan.Columns)
        {
            string? raw = column.Index < row.Count ? row[column.Index] : null;
            object? value = null;
            if (!nulls.IsNull(raw) && !TryConvert(raw!, column.Type, scan.DecimalSeparator, out value))
            {
                value = null;
                if (action == AnomalyAction.Insert)
                {
                    string text = fieldMap.InsertedValuesByCellLine.TryGetValue(line, out string? inserted) ? inserted : raw!;
                    if (TryConvert(text, column.Type, scan.DecimalSeparator, out object? insertedValue))
                        value = insertedValue;
                }
            }
            buffer[column.SanitizedFieldName] = value;
        }

        if (options.WellId is not null)
            buffer[WellIdFieldName] = options.WellId;
    }

    private static bool TryConvert(string raw, InferredType type, char decimalSeparator, out object? value)
    {
        string v = raw.Trim();
        if (decimalSeparator != '.' && type is InferredType.Double)
            v = v.Replace(decimalSeparator, '.');
        value = null;
        switch (type)
        {
            case InferredType.Int32 when int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i):
                value = i;
                return true;
            case InferredType.Int64 when long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l):
                value = l;
                return true;
            case InferredType.Double when double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d):
                value = d;
                return true;
            case InferredType.Date when DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t):
                value = t;
                return true;
            case InferredType.String:
                value = raw;
                return true;
            default:
                return false;
        }
    }

    private static int LineOf(ScanResult scan, int rowIndex) =>
        rowIndex < scan.DataRowLineNumbers.Count ? scan.DataRowLineNumbers[rowIndex] : scan.DataStartLine + rowIndex;

    private static AnomalyAction? ActionOf(FieldMap fieldMap, int line) =>
        fieldMap.CellOverrides.TryGetValue(line, out AnomalyAction action) ? action : null;

    private static FieldType FieldTypeOf(InferredType type) => type switch
    {
        InferredType.Int32 => FieldType.Integer,
        InferredType.Int64 => FieldType.BigInteger,
        InferredType.Double => FieldType.Double,
        InferredType.Date => FieldType.Date,
        _ => FieldType.String,
    };

    private static GeometryType ShapeTypeOf(OutputGeometryKind kind) => kind switch
    {
        OutputGeometryKind.Multipoint => GeometryType.Multipoint,
        OutputGeometryKind.Polyline => GeometryType.Polyline,
        OutputGeometryKind.Polygon => GeometryType.Polygon,
        _ => GeometryType.Point,
    };

    /// <summary>The panes pass the WKID as digits; anything else is taken as WKT.</summary>
    private static SpatialReference SpatialReferenceOf(string? wkidOrWkt) =>
        int.TryParse(wkidOrWkt, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wkid)
            ? SpatialReferenceBuilder.CreateSpatialReference(wkid)
            : SpatialReferenceBuilder.CreateSpatialReference(wkidOrWkt ?? "");
}
