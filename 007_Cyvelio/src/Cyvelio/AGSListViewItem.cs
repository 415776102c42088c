namespace Cyvelio
{
    /// <summary>
    /// A LOCA_ID in the scanner's check list.
    /// </summary>
    public class AGSListViewItem
    {
        public AGSListViewItem(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
        public bool IsChecked { get; set; }
    }
}
