/*
 * Lists four input data categories, each carrying a Description label for display.
 */
using System.ComponentModel;

public enum DataCategory
{
    [Description("2D Seismic (VDS)")]
    Vds,
    [Description("Feature Class")]
    FeatureClass,
    [Description("Seismic Feature Class")]
    SeismicFeatureClass,
    [Description("Raster")]
    Raster
}
