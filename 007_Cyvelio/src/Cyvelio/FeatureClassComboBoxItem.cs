namespace Cyvelio
{
    /// <summary>
    /// A feature layer of the viewer's table of contents, as the screenshot pane lists it: the TOC
    /// item id, the name, its place in the list (from 1) and, for zoom targets, the layer URL.
    /// </summary>
    public class FeatureClassComboBoxItem
    {
        public string TocItemId { get; init; }
        public string Name { get; init; }
        public int Index { get; init; }
        public string url { get; init; }

        public override string ToString() => Name;
    }
}
