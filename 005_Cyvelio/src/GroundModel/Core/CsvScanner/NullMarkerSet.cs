namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// The cell texts that stand for "no value". A blank cell is always null; the markers are
/// compared case-insensitively after trimming.
/// </summary>
public sealed class NullMarkerSet
{
    public static NullMarkerSet Default { get; } = new(new[] { "NULL", "NA", "N/A" });

    private readonly HashSet<string> _markers;

    private NullMarkerSet(IEnumerable<string> markers)
    {
        _markers = new HashSet<string>(markers, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsNull(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return true;
        return _markers.Contains(raw.Trim());
    }

    /// <summary>A copy that also treats <paramref name="marker"/> as null.</summary>
    public NullMarkerSet With(string marker)
    {
        return new NullMarkerSet(_markers.Append(marker.Trim()));
    }
}
