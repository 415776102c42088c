using Cyvelio.GroundModel.Core.CsvScanner.Output;

namespace Cyvelio.CsvScanner;

/// <summary>
/// How a file's coordinates are defined: each of X, Y and Z comes from a column with that role or
/// from a Manual value in the Coordinates group.
/// </summary>
internal partial class CsvScannerPaneViewModel
{
    /// <summary>
    /// The geometry the import writes for a file. X and Y together give XY (XYZ with Z); Z alone
    /// gives ZOnly; anything else writes a table. A Manual choice counts only when its text parses.
    /// </summary>
    private GeometryKind GetEffectiveGeometryKind(CsvImportFileItem file)
    {
        bool x = IsDefined(file, ColumnRole.X, file.IsManualXSelected, file.FixedXText);
        bool y = IsDefined(file, ColumnRole.Y, file.IsManualYSelected, file.FixedYText);
        bool z = IsDefined(file, ColumnRole.Z, file.IsManualZSelected, file.FixedZText);
        if (x && y) return z ? GeometryKind.XYZ : GeometryKind.XY;
        if (!x && !y && z) return GeometryKind.ZOnly;
        return GeometryKind.None;
    }

    /// <summary>
    /// True when only one of X and Y is defined, or a Manual X, Y or Z has no number typed in.
    /// </summary>
    private bool HasIncompleteCoordinateDefinition(CsvImportFileItem file)
    {
        bool x = IsDefined(file, ColumnRole.X, file.IsManualXSelected, file.FixedXText);
        bool y = IsDefined(file, ColumnRole.Y, file.IsManualYSelected, file.FixedYText);
        if (x != y) return true;
        return (file.IsManualXSelected && TryParseFixedCoordinate(file.FixedXText) is null)
            || (file.IsManualYSelected && TryParseFixedCoordinate(file.FixedYText) is null)
            || (file.IsManualZSelected && TryParseFixedCoordinate(file.FixedZText) is null);
    }

    /// <summary>
    /// The first import gate this file fails, in the words of <see cref="ImportHint"/>; null when
    /// its settings allow an import.
    /// </summary>
    private string? ComputeSettingsIssue(CsvImportFileItem file)
    {
        if (HasIncompleteCoordinateDefinition(file))
            return "Define both X and Y coordinates, either in Columns or in the Coordinates group.";
        if (HasEffectiveGeometry(file) && TargetSpatialReference is null)
            return "Pick a Spatial Reference (toolbar above) to enable Import.";
        if (UsesGroupedGeometry && GroupedGeometryAppliesTo(file) && ResolveGroupByColumnIndex(file) is null)
            return "Pick a grouping column for multipoint, polyline, or polygon import.";
        return null;
    }

    private static bool IsDefined(CsvImportFileItem file, ColumnRole role, bool manualSelected, string? manualText) =>
        manualSelected
            ? TryParseFixedCoordinate(manualText) is not null
            : file.Columns.Any(c => c.Role == role);
}
