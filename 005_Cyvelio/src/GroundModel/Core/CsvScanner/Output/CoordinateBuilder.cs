/*
 * Converts one tokenized row into an X, Y, Z triple and stops at the first coordinate that fails
 * to parse, reporting its column index and a message. X and Y each take a fixed option value
 * first, then zero for Z-only geometry, then their column parsed with the given decimal separator.
 * Z takes its column first, passed through ZFormula with the geometry's offset and sign flag, then
 * a fixed Z, then zero.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

using System.Collections.Generic;

public static class CoordinateBuilder
{
    public static bool TryBuild(
        IReadOnlyList<string> rawRow,
        GeometryConfig geom,
        ImportOptions options,
        char decimalSeparator,
        out double x,
        out double y,
        out double z,
        out int failColumnIndex,
        out string failReason)
    {
        // Every out value is set before any return; an index of -1 with a null reason means
        // nothing failed.
        x = default; y = default; z = default;
        failColumnIndex = -1;
        failReason = null;

        // X
        if (options.FixedX is { } fixedX)
            x = fixedX;
        else if (geom.Kind == GeometryKind.ZOnly)
            x = 0;
        else if (!CoordinateParse.TryParseDouble(rawRow[geom.XColumnIndex!.Value], decimalSeparator, out x))
        {
            failColumnIndex = geom.XColumnIndex!.Value;
            failReason = $"Couldn't parse X value '{rawRow[failColumnIndex]}' as a number";
            return false;
        }

        // Y
        if (options.FixedY is { } fixedY)
            y = fixedY;
        else if (geom.Kind == GeometryKind.ZOnly)
            y = 0;
        else if (!CoordinateParse.TryParseDouble(rawRow[geom.YColumnIndex!.Value], decimalSeparator, out y))
        {
            failColumnIndex = geom.YColumnIndex!.Value;
            failReason = $"Couldn't parse Y value '{rawRow[failColumnIndex]}' as a number";
            return false;
        }

        // Z
        if (geom.ZColumnIndex is { } zCol)
        {
            if (!CoordinateParse.TryParseDouble(rawRow[zCol], decimalSeparator, out var zRaw))
            {
                failColumnIndex = zCol;
                failReason = $"Couldn't parse Z value '{rawRow[zCol]}' as a number";
                return false;
            }
            // A configured Z column overrides options.FixedZ, which is the reverse of the X and Y
            // order.
            z = ZFormula.Compute(zRaw, geom.ElevationOffset, geom.FlipZSign);
        }
        else if (options.FixedZ is { } fixedZ)
            z = fixedZ;
        else
            z = 0;

        return true;
    }
}
