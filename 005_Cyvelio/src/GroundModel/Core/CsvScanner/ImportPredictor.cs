using Cyvelio.GroundModel.Core.CsvScanner.Output;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Predicts what an import with the current settings would do, without writing anything: the rows
/// that would import, those a SkipRow action drops, and those whose X/Y/Z would not parse.
/// </summary>
public static class ImportPredictor
{
    public static ImportPrediction Predict(ScanResult scan, ImportPredictionInputs inputs)
    {
        // A settings problem makes the prediction invalid; no rows are counted.
        if (inputs.SettingsIssue is not null)
            return new ImportPrediction(false, inputs.SettingsIssue, 0, 0, 0) { IsEstimate = scan.IsSampled };

        FieldMap map = AnomalyActionResolver.Resolve(scan.Anomalies, inputs.Rules, inputs.CellOverrides, inputs.InsertedValues);
        GeometryConfig geom = inputs.Geometry;
        var options = new ImportOptions("", "", CollisionAction.Append, inputs.FixedX, inputs.FixedY, inputs.FixedZ);

        int toImport = 0, badGeometry = 0, byAction = 0;
        for (int i = 0; i < scan.DataRows.Count; i++)
        {
            int line = i < scan.DataRowLineNumbers.Count ? scan.DataRowLineNumbers[i] : scan.DataStartLine + i;
            if (map.CellOverrides.TryGetValue(line, out AnomalyAction action) && action == AnomalyAction.SkipRow)
            {
                byAction++;
                continue;
            }

            // A row without geometry columns imports as a table row.
            if (geom.Kind != GeometryKind.None && !CoordinatesBuild(scan.DataRows[i], geom, options, scan.DecimalSeparator, out _, out _, out _))
            {
                badGeometry++;
                continue;
            }

            toImport++;
        }

        // A sampled scan holds only part of the rows, so its counts are estimates.
        return new ImportPrediction(true, null, toImport, badGeometry, byAction) { IsEstimate = scan.IsSampled };
    }

    /// <summary>
    /// True when the row's X/Y/Z build, and then gives them; a row too short for an assigned column,
    /// or an X/Y with neither a column nor a fixed value, does not.
    /// </summary>
    internal static bool CoordinatesBuild(IReadOnlyList<string> row, GeometryConfig geom, ImportOptions options, char decimalSeparator,
        out double x, out double y, out double z)
    {
        x = y = z = 0;
        bool needsXY = geom.Kind != GeometryKind.ZOnly;
        if (options.FixedX is null && !ColumnFits(geom.XColumnIndex, row, needsXY)) return false;
        if (options.FixedY is null && !ColumnFits(geom.YColumnIndex, row, needsXY)) return false;
        if (!ColumnFits(geom.ZColumnIndex, row, false)) return false;
        return CoordinateBuilder.TryBuild(row, geom, options, decimalSeparator, out x, out y, out z, out _, out _);
    }

    private static bool ColumnFits(int? index, IReadOnlyList<string> row, bool required) =>
        index is int i ? i < row.Count : !required;
}
