namespace Cyvelio
{
    /// <summary>
    /// A layer of 3D seismic volumes: like a feature class entry, it roots the leaf list of its volumes.
    /// </summary>
    internal class Seismic3DLayerItem : FeatureClassItem
    {
        public Seismic3DLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
