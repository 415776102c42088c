// Stand-in for the Scientific DataSet library: the attributes of a data set or of a variable,
// written as NetCDF attributes on commit.
namespace Microsoft.Research.Science.Data
{
    public class MetadataDictionary
    {
        private readonly Dictionary<string, object> _entries = new();

        public object this[string key]
        {
            get => _entries.TryGetValue(key, out var value) ? value : null;
            set => _entries[key] = value;
        }

        internal IEnumerable<KeyValuePair<string, object>> Entries => _entries;
    }
}
