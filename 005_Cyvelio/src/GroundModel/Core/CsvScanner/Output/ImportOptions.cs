namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <param name="TargetGdbPath"> Path to .gdb GDB (file GDB default). </param>
/// <param name="TargetFeatureClassName"> Name of Feature Class PointZ. </param>
/// <param name="OnCollision"> Action if GeodocID already occurs. </param>
/// <param name="FixedX"> Value for attributes not present in CSV. </param>
/// <param name="NullMarker"> If CSV contains N/A, NA, empty fields — insert DBNull. </param>
public sealed record ImportOptions(string TargetGdbPath, string TargetFeatureClassName,
    CollisionAction OnCollision, double? FixedX = null, double? FixedY = null,
    double? FixedZ = null, string? WellId = null, string? NullMarker = null);
