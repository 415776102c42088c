/*
 * Toolbar button that opens a single-selection browse dialog offering feature classes, raster
 * datasets, rasters and JSON files, and passes the chosen item to the ground-model module's
 * add-data handler.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using System;

namespace Cyvelio.Toolbar
{
    internal class AddDataButton_Local : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            OpenItemDialog dialog = new OpenItemDialog
            {
                Title = "Add Data",
                MultiSelect = false,
                Filter = ItemFilters.GeodatabaseItems_All
            };

            // The first filter is the base; AddFilter merges the others into it so the dialog
            // offers all of these item kinds.
            BrowseProjectFilter browseFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabaseItems_featureClasses");
            BrowseProjectFilter rasterDatasetFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabaseItems_rasterDataset");
            BrowseProjectFilter rasters = new BrowseProjectFilter("esri_browseDialogFilters_rasters");
            BrowseProjectFilter json = new BrowseProjectFilter("esri_browseDialogFilters_json_file");

            BrowseProjectFilter feature_class_all_with_portal = new BrowseProjectFilter("esri_browseDialogFilters_featureClasses_all_withPortal");
            
            browseFilter.AddFilter(rasters);
            browseFilter.AddFilter(rasterDatasetFilter);
            browseFilter.AddFilter(json);
            browseFilter.AddFilter(feature_class_all_with_portal);
            
            dialog.BrowseFilter = browseFilter;

            // ShowDialog returns false or null when the user cancels; only true continues.
            bool? result = dialog.ShowDialog();

            if (result != true) { return; }

            // MultiSelect is false, so this loop sees at most one item.
            foreach (Item gdbItem in dialog.Items)
            {
                _ = gdbItem.Path;
                _ = gdbItem.Type;

                GroundModelModule.Current.HandleToolbarAddDataEvents(gdbItem);
            }
        }
       
    }
}
