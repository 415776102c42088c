// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GraphicsLayer,
// GraphicsLayerCreationParams): a layer of graphics elements added by code.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class LayerCreationParams
    {
        public string Name { get; set; }
    }

    public class GraphicsLayerCreationParams : LayerCreationParams
    {
    }

    public class GraphicsLayer : Layer
    {
        private readonly List<CIMGraphic> _elements = new();

        internal GraphicsLayer(string name) : base(name, null) { }

        internal IReadOnlyList<CIMGraphic> Elements
        {
            get { lock (_elements) return _elements.ToList(); }
        }

        public void AddElement(CIMGraphic graphic)
        {
            lock (_elements) _elements.Add(graphic);
        }

        /// <summary>The stand-in selects no elements, so there is nothing to clear.</summary>
        public void ClearSelection()
        {
        }
    }
}
