// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Project): the open project. The
// stand-in host always has one open, an unsaved project in the temp folder, holding the maps the
// MapFactory creates.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Core
{
    public sealed class Project
    {
        private readonly List<Item> _items = new List<Item>();

        private Project(string uri)
        {
            URI = uri;
        }

        public static Project Current { get; } = new Project(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Untitled", "Untitled.aprx"));

        /// <summary>The path of the project file.</summary>
        public string URI { get; }

        public string Name => System.IO.Path.GetFileNameWithoutExtension(URI);

        public IEnumerable<T> GetItems<T>() where T : Item
        {
            lock (_items)
                return _items.OfType<T>().ToList();
        }

        /// <summary>Whether the project has changes to save.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>Marks the project as changed, so it is saved with the add-ins' settings.</summary>
        public void SetDirty(bool dirty = true)
        {
            IsDirty = dirty;
        }

        internal void AddItem(Item item)
        {
            lock (_items)
                _items.Add(item);
        }
    }
}
