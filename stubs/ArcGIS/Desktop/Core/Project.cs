// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Project): the open project, with its
// items and its pending edits. Edits to the in-memory geodatabase land as they run (see
// Geodatabase.ApplyEdits), so none are ever pending: saving and discarding have nothing to do.
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Core
{
    public class Project
    {
        private readonly List<object> _items = new();

        private Project() { }

        public static Project Current { get; } = new();

        public IEnumerable<T> GetItems<T>()
        {
            lock (_items) return _items.OfType<T>().ToList();
        }

        public bool HasEdits => false;

        public Task<bool> SaveEditsAsync() => Task.FromResult(true);

        public Task<bool> DiscardEditsAsync() => Task.FromResult(true);
    }
}
