namespace Cyvelio
{
    /// <summary>
    /// One 3D seismic volume; it shows in its layer's leaf list, not as a tree row.
    /// </summary>
    internal class Seismic3DFeatureItem : FeatureItem
    {
        public Seismic3DFeatureItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
