// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GraphicsLayer): a layer of
// graphic elements drawn on the map.
using System.Collections.Generic;
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class GraphicsLayer : Layer
    {
        private readonly List<GraphicElement> _elements = new List<GraphicElement>();

        /// <summary>
        /// Unlike ArcGIS Pro, which throws unless called inside QueuedTask.Run, this stub adds on
        /// any thread.
        /// </summary>
        public GraphicElement AddElement(CIMGraphic graphic, string elementName = null, bool select = true)
        {
            var element = new GraphicElement(graphic, elementName ?? $"Element {_elements.Count + 1}") { IsSelected = select };
            lock (_elements)
                _elements.Add(element);
            return element;
        }

        public void ClearSelection()
        {
            lock (_elements)
                _elements.ForEach(e => e.IsSelected = false);
        }
    }

    public sealed class GraphicElement
    {
        internal GraphicElement(CIMGraphic graphic, string name)
        {
            Graphic = graphic;
            Name = name;
        }

        public string Name { get; }
        public CIMGraphic Graphic { get; }
        public bool IsSelected { get; internal set; }
    }
}
