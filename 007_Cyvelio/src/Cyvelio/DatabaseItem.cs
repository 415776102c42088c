namespace Cyvelio
{
    /// <summary>
    /// A geodatabase the user picks as an output location: its path and its name.
    /// </summary>
    public class DatabaseItem
    {
        public string Path { get; set; }
        public string Name { get; set; }

        public override string ToString() => Name;
    }
}
