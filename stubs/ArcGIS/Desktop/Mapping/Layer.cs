// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Layer): a layer of a map, named
// and addressed by its URI.
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Mapping
{
    public class Layer : PropertyChangedBase
    {
        private static int _lastId;

        internal Layer(string name, SpatialReference spatialReference)
        {
            Name = name;
            URI = "CIMPATH=layer" + Interlocked.Increment(ref _lastId) + ".xml";
            _spatialReference = spatialReference;
        }

        private readonly SpatialReference _spatialReference;

        public string Name { get; }
        public string URI { get; }

        public SpatialReference GetSpatialReference() => _spatialReference;
    }
}
