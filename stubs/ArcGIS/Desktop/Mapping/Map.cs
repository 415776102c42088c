// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Map): a map of the project with
// its layers. Each map and layer gets a CIM path URI the way the host writes them:
// "CIMPATH=<map>/<map>.xml" for the map, "CIMPATH=<map>/<layer>.xml" for its layers.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class Map : ILayerContainer, ILayerContainerEdit
    {
        private readonly LayerList _layers = new LayerList();
        private readonly HashSet<string> _memberFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal Map(string name, MapType mapType, string folder, SpatialReference spatialReference)
        {
            Name = name;
            MapType = mapType;
            Folder = folder;
            URI = $"CIMPATH={folder}/{folder}.xml";
            SpatialReference = spatialReference;
            _memberFiles.Add(folder);
        }

        public string Name { get; private set; }

        public string URI { get; }

        public MapType MapType { get; }

        public SpatialReference SpatialReference { get; private set; }

        /// <summary>The folder of the map's CIM path.</summary>
        internal string Folder { get; }

        public IReadOnlyList<Layer> Layers => _layers.Layers;

        /// <summary>The map's undo stack.</summary>
        public ArcGIS.Desktop.Framework.OperationManager OperationManager { get; } = new ArcGIS.Desktop.Framework.OperationManager();

        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => _layers.Flattened();

        public IReadOnlyList<Layer> FindLayers(string name, bool recursive = true) => _layers.Find(name, recursive);

        public void SetSpatialReference(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
            MapPropertyChangedEvent.Publish(new MapPropertyChangedEventArgs(new[] { this }));
        }

        public void RemoveLayer(Layer layer) => RemoveLayers(new[] { layer });

        public void RemoveLayers(IEnumerable<Layer> layers)
        {
            var removed = new List<Layer>();
            foreach (var layer in layers.ToList())
            {
                if (layer?.Map != this)
                    continue;
                var list = layer.Parent is GroupLayer group ? group.LayerList : _layers;
                if (list.Remove(layer))
                    removed.Add(layer);
            }
            if (removed.Count > 0)
                LayersRemovedEvent.Publish(new LayerEventsArgs(removed));
        }

        /// <summary>Places a layer in a container of this map and gives it its URI.</summary>
        internal void AddLayer(Layer layer, ILayerContainer container, int index)
        {
            var owner = container ?? this;
            if (owner is GroupLayer group && group.Map != this)
                throw new ArgumentException("The group layer is not in this map.");
            layer.Map = this;
            layer.Parent = owner;
            layer.URI = $"CIMPATH={Folder}/{UniqueMemberFile(layer.Name)}.xml";
            (owner is GroupLayer g ? g.LayerList : _layers).Insert(index, layer);
            LayersAddedEvent.Publish(new LayerEventsArgs(new[] { layer }));
        }

        private string UniqueMemberFile(string name)
        {
            var baseName = Regex.Replace((name ?? "layer").ToLowerInvariant(), "[^a-z0-9_]", "_");
            lock (_memberFiles)
            {
                var file = baseName;
                for (int i = 1; !_memberFiles.Add(file); i++)
                    file = baseName + i;
                return file;
            }
        }

        /// <summary>A layer made for the map goes on top.</summary>
        void ILayerContainerEdit.AddLayer(Layer layer) => AddLayer(layer, this, 0);

        public override string ToString() => Name;

        /// <summary>A new map as the host inserts it (AddInHost.AddMap), in WGS 1984 Web Mercator.</summary>
        internal Map(string name)
            : this(name, MapType.Map, MapFactory.NextFolder(), SpatialReferenceBuilder.CreateSpatialReference(3857))
        {
        }
    }
}
