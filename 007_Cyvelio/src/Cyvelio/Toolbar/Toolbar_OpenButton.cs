/*
 * Toolbar buttons for the add-in. Two buttons open a chrome viewer from the active 2D map and
 * differ only in the asGlobe flag they pass to ChromePaneViewModel.Create. Four buttons forward a
 * fixed CyvelioWebAppMessageType to GroundModelModule.SendWebAppEvent. The last button raises
 * ADD_DATA_FROM_MAP through GroundModelModule.Current.HandleToolbarEvents.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio.Toolbar;

internal class ChromePane_3D_OpenButton : Button
{
    protected override void OnClick()
    {
        // The guard rejects both a missing active view and a view in any non-Map viewing mode,
        // such as a scene, so Create always receives a non-null 2D MapView.
        if (MapView.Active == null || MapView.Active.ViewingMode != MapViewingMode.Map)
        {
            MessageBox.Show($"Please activate a 2D map.");
            return;
        }

		var asGlobe = false;
        // The result goes into the static CurrentChromeViewer, so each click replaces whatever
        // viewer reference that property held before.
        ChromePaneViewModel.CurrentChromeViewer = ChromePaneViewModel.Create(MapView.Active, asGlobe);
    }
}

internal class ChromePane_3D_OpenButton_NoSceneLoad : Button
{
	protected override void OnClick()
	{
		if (MapView.Active == null || MapView.Active.ViewingMode != MapViewingMode.Map)
        {
			MessageBox.Show($"Please activate a 2D map.");
			return;
        }

		// This button follows the same path as the one above, except that asGlobe is true.
		var asGlobe = true;
		ChromePaneViewModel.CurrentChromeViewer = ChromePaneViewModel.Create(MapView.Active,asGlobe);
	}
}

internal class ZoomToScene : Button
{
	protected override void OnClick()
	{
		GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_TO_SCENE);
	}
}

internal class Bookmark : Button
{
	protected override void OnClick()
	{
		GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.BOOKMARK);
	}
}

internal class ViewBookmarks : Button
{
	protected override void OnClick()
	{
		GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.VIEW_BOOKMARKS);
	}
}

internal class DownloadScene : Button
{
	protected override void OnClick()
	{
		GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.DOWNLOAD_BOOKMARKS);
	}
}

internal class AddDataButton_FromMap : Button
{
	protected override void OnClick()
	{
		GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs { EventType = ToolBarEvent.ADD_DATA_FROM_MAP });
	}
}
