/*
 * Toolbar button whose click sends an add-data-from-scene-file event, with itself as sender, to
 * the ground-model module.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class AddDataButton_SceneFile : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs { EventType = ToolBarEvent.ADD_DATA_FROM_SCENE_FILE });
        }
    }
}
