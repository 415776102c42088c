/*
 * A map server node shown as an expandable tree entry with the polygon icon, offering the
 * enable/disable menu entry.
 */
namespace Cyvelio
{
    internal class MapServerItem : TocItemCommon
    {
        public MapServerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool IsDisplayedInTreeView => true;
        public override bool IsTreeExpandable => true;
        public override string IconUri => _polygonIconUri;
        public override bool MenuEnableDisable => true;
    }
}
