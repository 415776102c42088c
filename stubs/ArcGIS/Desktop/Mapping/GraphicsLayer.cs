// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GraphicsLayer): a layer of graphic
// elements that lives in the map only.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class GraphicsLayer : Layer
    {
        private readonly List<CIMGraphic> _elements = new List<CIMGraphic>();
        private readonly List<CIMGraphic> _selected = new List<CIMGraphic>();

        /// <summary>Adds the graphic; the host selects a newly added element.</summary>
        public void AddElement(CIMGraphic graphic)
        {
            _elements.Add(graphic);
            _selected.Clear();
            _selected.Add(graphic);
        }

        public void ClearSelection() => _selected.Clear();    }
}
