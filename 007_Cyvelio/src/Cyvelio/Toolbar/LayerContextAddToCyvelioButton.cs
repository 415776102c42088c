/*
 * Context-menu button that adds the single layer selected in the active map view to the current
 * Chrome viewer, showing a message when no map view is active.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Cyvelio.XSec2D.Models;
using System;
using System.Linq;
using System.Windows;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Cyvelio.Toolbar
{
    internal class LayerContextAddToCyvelioButton : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            if (MapView.Active == null)
            {
                MessageBox.Show("Please activate a map");
                return;
            }

            var selectedLayer = MapView.Active.GetSelectedLayers().ToList();
            // With zero layers or more than one layer selected, the click does nothing and shows
            // no message.
            if (selectedLayer != null && selectedLayer.Count() == 1 ) // only support selection count 1
            {
                var layer = selectedLayer.FirstOrDefault();

                ChromePaneViewModel.CurrentChromeViewer.AddLayer(layer);
            }
            
        }
    }
}
