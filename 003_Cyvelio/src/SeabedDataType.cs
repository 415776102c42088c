using System.ComponentModel;

/// <summary>
/// Storage form of seabed data: a raster or polyline features.
/// </summary>
public enum SeabedDataType
{
    [Description("Raster")]
    Raster, [Description("Polyline Feature Class")]
    PolylineFeatureClass
}
