using System.Collections.Generic;
using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Request for ArcGIS Pro z-adjustment tool execution.
/// </summary>
public sealed record AdjustZRequest(
    string LocaFeatureClassPath,
    string RasterDatasetPath,
    string OutputWorkspacePath);

/// <summary>
/// Non-fatal warning produced during z-adjustment.
/// </summary>
public sealed record AdjustZWarning(
    string LocaId,
    string Message);

/// <summary>
/// Result of ArcGIS Pro z-adjustment tool execution.
/// </summary>
public sealed record AdjustZResult(
    string OutputLocaFeatureClassPath,
    IReadOnlyList<string> CopiedFeatureClassPaths,
    IReadOnlyList<AdjustZWarning> Warnings,
    int LocaCountTotal,
    int LocaCountOutsideRaster);

/// <summary>
/// Field metadata of a feature class.
/// </summary>
public sealed record FieldInfo(
    string Name,
    bool IsNullable);

/// <summary>
/// Feature class metadata.
/// </summary>
public sealed record FcMetadata(
    IReadOnlyList<FieldInfo> Fields,
    bool HasZ,
    bool HasM,
    SpatialReference SpatialReference);

/// <summary>
/// Minimal LOCA row snapshot needed for z sampling.
/// </summary>
public sealed record LocaRowSnapshot(
    string LocaId,
    double X,
    double Y);
