/*
 * Describes the attribute schemas of two geodatabase feature classes for seismic data, one for 2D
 * lines and one for 3D cubes, together with the geometry each uses. The base constructor adds the
 * shared SEG-Y metadata and statistics fields. Each sealed subclass constructor then appends its
 * own fields, so Fields lists the common fields first and the specific ones last.
 * GetShapeDescription pairs a schema with a geometry type for a given spatial reference, and both
 * kinds carry Z and M values.
 */
using System.Collections.Generic;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace Cyvelio;

public abstract class SeismicFeatureClassBaseFields
{
    /// <summary>
    /// Callers read this list to build the table; it is a mutable list, so anything added after
    /// construction becomes part of the schema.
    /// </summary>
    public List<FieldDescription> Fields { get; }

    protected SeismicFeatureClassBaseFields()
    {
        Fields = new List<FieldDescription>();
        // Runs before any subclass constructor body, which is why the subclass-specific fields
        // land after these.
        InitializeCommonFields();
    }

    private void InitializeCommonFields()
    {
        Fields.Add(new FieldDescription("SchemaVersion", FieldType.Integer));
        Fields.Add(FieldDescription.CreateStringField("Dimension", 255));
        Fields.Add(FieldDescription.CreateStringField("Name", 255));
        Fields.Add(new FieldDescription("Filesize_MB", FieldType.Double));
        Fields.Add(FieldDescription.CreateStringField("SEGYFile", 1024));
        // Sized at 3200 characters, the length of a SEG-Y textual file header.
        Fields.Add(FieldDescription.CreateStringField("TextualFileHeader", 3200));
        Fields.Add(FieldDescription.CreateStringField("URL", 1024));
        Fields.Add(FieldDescription.CreateStringField("Droid", 255));
        Fields.Add(new FieldDescription("LastModified", FieldType.Date));
        Fields.Add(FieldDescription.CreateStringField("SeismicZDomain", 255));
        Fields.Add(FieldDescription.CreateStringField("SeismicZUnit", 255));
        
        Fields.Add(new FieldDescription("JobIdNo", FieldType.Integer));
        Fields.Add(new FieldDescription("LineNo", FieldType.Integer));
        Fields.Add(new FieldDescription("ReelNo", FieldType.Integer));
        Fields.Add(new FieldDescription("NoOfDataTracesPerRec", FieldType.Integer));
        Fields.Add(new FieldDescription("NoOfAuxTracesPerRec", FieldType.Integer));
        Fields.Add(new FieldDescription("SampleInterval", FieldType.Double));
        Fields.Add(new FieldDescription("OrigSampleInterval", FieldType.Double));
        Fields.Add(new FieldDescription("NoOfSamplesPerTrace", FieldType.Integer));
        Fields.Add(new FieldDescription("OrigNoOfSamples", FieldType.Integer));
        Fields.Add(FieldDescription.CreateStringField("DataSampleFormatCode", 255));
        Fields.Add(new FieldDescription("CdpFold", FieldType.Integer));
        Fields.Add(new FieldDescription("TraceSortingCode", FieldType.Integer));
        Fields.Add(new FieldDescription("NoOfTraces", FieldType.Integer));
        Fields.Add(new FieldDescription("NoOfInvalidTraces", FieldType.Integer));

        Fields.Add(new FieldDescription("SampleMin", FieldType.Double));
        Fields.Add(new FieldDescription("SampleMax", FieldType.Double));
        Fields.Add(new FieldDescription("OrigSampleMin", FieldType.Double));
        Fields.Add(new FieldDescription("OrigSampleMax", FieldType.Double));
        Fields.Add(new FieldDescription("DelayRecTime", FieldType.Double));
        Fields.Add(new FieldDescription("SampleAvg", FieldType.Double));
        Fields.Add(new FieldDescription("SampleStdDev", FieldType.Double));
        Fields.Add(FieldDescription.CreateStringField("Histogram", 100_000));
    }

    /// <summary>
    /// The base constructor does not call this; each subclass calls it from its own constructor, so
    /// a new subclass that omits that call gets only the common fields.
    /// </summary>
    protected abstract void InitializeSpecificFields();

    public abstract ShapeDescription GetShapeDescription(SpatialReference spatialReference);
}

public sealed class SeismicLineFeatureClassFields : SeismicFeatureClassBaseFields
{
    public SeismicLineFeatureClassFields()
    {
        // Called here so it runs after the common fields have been added and after this object's
        // own construction.
        InitializeSpecificFields();
    }

    protected override void InitializeSpecificFields()
    {
        // Stored as doubles, unlike the integer grid fields of the cube schema.
        Fields.Add(new FieldDescription("SpMin", FieldType.Double));
        Fields.Add(new FieldDescription("SpMax", FieldType.Double));
        Fields.Add(new FieldDescription("SpStep", FieldType.Double));
    }

    public override ShapeDescription GetShapeDescription(SpatialReference spatialReference)
    {
        // Lines are stored as polylines with Z and M enabled.
        return new ShapeDescription(GeometryType.Polyline, spatialReference)
        {
            HasM = true,
            HasZ = true,
        };
    }
}

public sealed class SeismicCubeFeatureClassFields : SeismicFeatureClassBaseFields
{
    public SeismicCubeFeatureClassFields()
    {
        InitializeSpecificFields();
    }

    protected override void InitializeSpecificFields()
    {
        Fields.Add(FieldDescription.CreateStringField("ProjectPath", 255));
        Fields.Add(FieldDescription.CreateStringField("OriginalCRS", 255));
        // Grid bounds and steps are integers; the six fields after them are doubles holding X/Y
        // pairs.
        Fields.Add(new FieldDescription("InlMin", FieldType.Integer));
        Fields.Add(new FieldDescription("InlMax", FieldType.Integer));
        Fields.Add(new FieldDescription("InlStep", FieldType.Integer));
        Fields.Add(new FieldDescription("CrlMin", FieldType.Integer));
        Fields.Add(new FieldDescription("CrlMax", FieldType.Integer));
        Fields.Add(new FieldDescription("CrlStep", FieldType.Integer));
        Fields.Add(new FieldDescription("OriginX", FieldType.Double));
        Fields.Add(new FieldDescription("OriginY", FieldType.Double));
        Fields.Add(new FieldDescription("EndFirstInlineX", FieldType.Double));
        Fields.Add(new FieldDescription("EndFirstInlineY", FieldType.Double));
        Fields.Add(new FieldDescription("EndFirstCrosslineX", FieldType.Double));
        Fields.Add(new FieldDescription("EndFirstCrosslineY", FieldType.Double));
    }

    public override ShapeDescription GetShapeDescription(SpatialReference spatialReference)
    {
        // Cubes are stored as polygons, again with Z and M enabled.
        return new ShapeDescription(GeometryType.Polygon, spatialReference)
        {
            HasM = true,
            HasZ = true,
        };
    }
}
