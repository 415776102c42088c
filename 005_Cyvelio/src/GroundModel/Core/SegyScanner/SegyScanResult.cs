using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    /// <summary>
    /// Summary statistics for a scanned SEG-Y file: amplitude range and sample
    /// mean.
    /// </summary>
    public readonly record struct SampleStats(float Min, float Max, double Mean);

    /// <summary>
    /// A histogram of sample amplitudes. Each entry of <paramref name="Counts"/> holds the number
    /// of samples in its bucket between <paramref name="Min"/> and <paramref name="Max"/>.
    /// </summary>
    public readonly record struct HistogramBins(int[] Counts, float Min, float Max);

    /// <summary>
    /// The header layout of a coordinate word: its byte position within a trace header and its
    /// numeric encoding.
    /// </summary>
    public readonly record struct CoordinateByteSpec(int BytePosition, CoordinateFormat Format);

    /// <summary>
    /// The complete result of scanning a SEG-Y file: detected layout facts and sample
    /// diagnostics, the CRS, the header word positions, and the vertical axis.
    /// </summary>
    /// <param name="Info">The detected layout facts and sample diagnostics.</param>
    /// <param name="Crs">The coordinate reference system.</param>
    /// <param name="TraceIndexBytePosition">The trace number header word's position.</param>
    /// <param name="XCoordinate">The byte position and encoding of the X (or easting) coordinate.</param>
    /// <param name="YCoordinate">The byte position and encoding of the Y (or northing) coordinate.</param>
    /// <param name="InlineBytePosition">The inline header word's position, or absent.</param>
    /// <param name="CrosslineBytePosition">The crossline header word's position, or absent.</param>
    /// <param name="Axis">The vertical axis of this volume.</param>
    public sealed record SegyScanResult(
        SegyScanInfo Info,
        SpatialReference Crs,
        int TraceIndexBytePosition,
        CoordinateByteSpec XCoordinate,
        CoordinateByteSpec YCoordinate,
        int? InlineBytePosition,
        int? CrosslineBytePosition,
        VerticalAxis Axis);
}
