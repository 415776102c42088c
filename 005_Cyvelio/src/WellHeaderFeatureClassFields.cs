/*
 * Describes a well header feature class: two 255-character text fields naming and identifying the
 * well, and a point shape in the caller's spatial reference with Z values and no M values. Each
 * instance builds its own field list.
 */
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace Cyvelio;

public class WellHeaderFeatureClassFields
{
    public List<FieldDescription> Fields { get; }

    public WellHeaderFeatureClassFields()
    {
        Fields = new List<FieldDescription>
        {
            FieldDescription.CreateStringField("WellId", 255),
            FieldDescription.CreateStringField("WellName", 255)
        };
    }

    public ShapeDescription GetShapeDescription(SpatialReference spatialReference)
    {
        return new ShapeDescription(GeometryType.Point, spatialReference)
        {
            HasM = false,
            HasZ = true
        };
    }
}
