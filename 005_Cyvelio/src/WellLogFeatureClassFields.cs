/*
 * Describes a well log feature class: four 255-character text fields for well ID, log name,
 * feature class and file name, and a point shape in the caller's spatial reference with Z values
 * and no M values. The WellId field has the same name and length as in the well header schema.
 */
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace Cyvelio;

public class WellLogFeatureClassFields
{
    public List<FieldDescription> Fields { get; }

    public WellLogFeatureClassFields()
    {
        Fields = new List<FieldDescription>
        {
            FieldDescription.CreateStringField("WellId", 255),
            FieldDescription.CreateStringField("LogName", 255),
            FieldDescription.CreateStringField("FeatureClass", 255),
            FieldDescription.CreateStringField("FileName", 255)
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
