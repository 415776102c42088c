// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Catalog.ItemFilters): the DAML ids of the
// browse dialog's item filters.
namespace ArcGIS.Desktop.Catalog
{
    public static class ItemFilters
    {
        public const string GeodatabaseItems_All = "esri_browseDialogFilters_geodatabaseItems_all";
    }
}
