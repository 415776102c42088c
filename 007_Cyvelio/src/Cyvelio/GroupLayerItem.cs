/*
 * A group layer node shown as an expandable tree entry with the open-folder icon from the ArcGIS
 * Desktop resources, offering zoom-to and enable/disable entries.
 */
namespace Cyvelio
{
    internal class GroupLayerItem : TocItemCommon
    {
        public GroupLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool IsDisplayedInTreeView => true;
        public override bool IsTreeExpandable => true;
        public override string IconUri => "pack://application:,,,/ArcGIS.Desktop.Resources;component/Images/FolderOpenState32.png";
        public override bool MenuZoomTo => true;
        public override bool MenuEnableDisable => true;
    }
}
