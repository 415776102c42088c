/*
 * Immutable records for a nearby well match and for the outcome of registering a well, with
 * resolved coordinates.
 */
namespace Cyvelio.CsvScanner;

public sealed record WellCandidate(string WellId, string? WellName, double X, double Y, double DistanceMeters)
{
    /// <summary>
    /// Null or empty names are left out; a distance of 12.34 renders as 12.3 m, and 5.0 as 5 m.
    /// </summary>
    public string Display => !string.IsNullOrEmpty(WellName)
        ? $"{WellId} — {WellName} ({DistanceMeters:0.#} m)"
        : $"{WellId} ({DistanceMeters:0.#} m)";
}

public sealed record WellsRegistrarResult(
    bool Success,
    string? ErrorMessage,
    double ResolvedX,
    double ResolvedY,
    double ResolvedZ,
    WellHeaderRowAction HeaderAction,
    LinkerRowAction LinkerAction);
