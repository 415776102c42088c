// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Project): the open project (.aprx);
// Current is null while none is open.
using System.Collections.Generic;
using System.Linq;

namespace ArcGIS.Desktop.Core
{
    public class Project
    {
        internal Project(string uri)
        {
            URI = uri;
        }

        public static Project Current { get; internal set; }

        /// <summary>The path of the project file.</summary>
        public string URI { get; }

        /// <summary>The project has changes to save.</summary>
        public bool IsDirty { get; private set; }

        public void SetDirty(bool dirty = true)
        {
            IsDirty = dirty;
        }

        /// <summary>The project's items (maps, folders...).</summary>
        internal List<Item> Items { get; } = new List<Item>();

        public IEnumerable<T> GetItems<T>() where T : Item
        {
            lock (Items)
                return Items.OfType<T>().ToList();
        }

        /// <summary>
        /// Edits to the in-memory geodatabase land as they run (see Geodatabase.ApplyEdits), so none
        /// are ever pending: saving and discarding have nothing to do.
        /// </summary>
        public bool HasEdits => false;

        public Task<bool> SaveEditsAsync() => Task.FromResult(true);

        public Task<bool> DiscardEditsAsync() => Task.FromResult(true);
    }
}
