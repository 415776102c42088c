// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMGraphic): a graphic element of a
// graphics layer, its symbol and its shape.
namespace ArcGIS.Core.CIM
{
    public abstract class CIMGraphic
    {
        public CIMSymbolReference Symbol { get; set; }

        /// <summary>The graphic's shape.</summary>
        public abstract ArcGIS.Core.Geometry.Geometry Shape { get; }
    }
}
