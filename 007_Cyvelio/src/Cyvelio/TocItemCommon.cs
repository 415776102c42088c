using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// The defaults every kind of table-of-contents item starts from: not shown as a tree row,
    /// not expandable, no context-menu entries. An item that roots the leaf list lists its
    /// children there.
    /// </summary>
    internal class TocItemCommon : TocItem
    {
        protected const string _polygonIconUri = "pack://application:,,,/ArcGIS.Desktop.Resources;component/Images/GenericPolygon32.png";

        public TocItemCommon(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }

        public virtual string IconUri => null;
        public virtual bool IsFeature => false;

        public virtual bool MenuZoomTo => false;
        public virtual bool MenuEnableDisable => false;
        public virtual bool MenuColorLegend => false;
        public virtual bool MenuAxis => false;
        public virtual bool MenuSettings => false;
        public virtual bool MenuUseSpatialRef => false;
        public virtual bool MenuInterpretHorizon => false;

        /// <summary>The children of a leaf root, one leaf each, with their check state.</summary>
        public override List<TOCLeafItem> GetLeafItemsSync()
        {
            if (!CanBeLeafItemRoot())
                return new List<TOCLeafItem>();
            return Children
                .Select(c => TOCLeafItem.Create(model, this, c.Name, c.Id, c.GetContentItemType(), c.IsChecked))
                .ToList();
        }
    }
}
