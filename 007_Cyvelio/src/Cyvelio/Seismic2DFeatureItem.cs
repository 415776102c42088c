namespace Cyvelio
{
    /// <summary>
    /// One 2D seismic line; it shows in its layer's leaf list, not as a tree row.
    /// </summary>
    internal class Seismic2DFeatureItem : FeatureItem
    {
        public Seismic2DFeatureItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
