// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Catalog.ItemFilters): the DAML ids of the
// browse dialog's predefined filters.
namespace ArcGIS.Desktop.Catalog
{
    public static class ItemFilters
    {
        public static string Rasters => "esri_browseDialogFilters_rasters";

        public static string FeatureClasses_All => "esri_browseDialogFilters_featureClasses_all";
    }
}
