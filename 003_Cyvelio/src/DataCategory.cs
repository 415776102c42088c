/*
 * Kinds of data a layer can hold, each with display text.
 */
using System.ComponentModel;

public enum DataCategory
{
    [Description("VDS")]
    Vds,
    [Description("Feature Class")]
    FeatureClass,
    [Description("Seismic Feature Class")]
    SeismicFeatureClass,
    [Description("Raster")]
    Raster
}
