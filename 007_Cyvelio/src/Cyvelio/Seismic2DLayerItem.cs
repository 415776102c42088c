namespace Cyvelio
{
    /// <summary>
    /// A layer of 2D seismic lines: like a feature class entry, it roots the leaf list of its lines.
    /// </summary>
    internal class Seismic2DLayerItem : FeatureClassItem
    {
        public Seismic2DLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
