// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ILayerContainer): a map or group
// layer, which holds layers.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public interface ILayerContainer
    {
        IReadOnlyList<Layer> Layers { get; }
    }
}
