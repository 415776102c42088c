/*
 * Names the two seabed input kinds: a raster or a polyline feature class.
 */
using System.ComponentModel;

public enum SeabedDataType
{
    [Description("Raster")]
    Raster,
    [Description("Polyline Feature Class")]
    PolylineFeatureClass
}
