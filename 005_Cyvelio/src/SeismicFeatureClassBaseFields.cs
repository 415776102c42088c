/*
 * Defines the attribute fields and shape type for ArcGIS feature classes that describe seismic
 * data, with one variant for 2D lines and one for 3D cubes. The base constructor builds the Fields
 * list with 33 fields shared by both kinds. Each sealed subclass's constructor then appends its
 * own fields, so the shared fields always come first. GetShapeDescription pairs those fields with
 * a geometry type in a spatial reference supplied by the caller.
 */
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;

namespace Cyvelio
{

    public abstract class SeismicFeatureClassBaseFields
    {
        /// <summary>
        /// The property can't be reassigned, but the list itself stays mutable, so callers can add
        /// or remove fields after construction.
        /// </summary>
        public List<FieldDescription> Fields { get; }

        /// <summary>
        /// This runs before any subclass constructor body, which is why common fields come before
        /// the subclass-specific ones.
        /// </summary>
        protected SeismicFeatureClassBaseFields()
        {
            Fields = new List<FieldDescription>();
            InitializeCommonFields();
        }

        private void InitializeCommonFields()
        {
            Fields.Add(new FieldDescription("SchemaVersion", ArcGIS.Core.Data.FieldType.Integer));
            // String fields get an explicit maximum length; numeric fields take only a field type.
            Fields.Add(FieldDescription.CreateStringField("Dimension", 255));
            Fields.Add(FieldDescription.CreateStringField("Name", 255));
            Fields.Add(new FieldDescription("Filesize_MB", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(FieldDescription.CreateStringField("SEGYFile", 1024));
            // The limit of 3200 characters matches the size of a SEG-Y textual file header, so the
            // full header fits.
            Fields.Add(FieldDescription.CreateStringField("TextualFileHeader", 3200));
            Fields.Add(FieldDescription.CreateStringField("URL", 1024));
            Fields.Add(FieldDescription.CreateStringField("Droid", 255));
            Fields.Add(new FieldDescription("LastModified", ArcGIS.Core.Data.FieldType.Date));
            Fields.Add(FieldDescription.CreateStringField("SeismicZDomain", 255));
            Fields.Add(FieldDescription.CreateStringField("SeismicZUnit", 255));
            Fields.Add(new FieldDescription("JobIdNo", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("LineNo", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("ReelNo", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("NoOfDataTracesPerRec", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("NoOfAuxTracesPerRec", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("SampleInterval", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("OrigSampleInterval", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("NoOfSamplesPerTrace", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("OrigNoOfSamples", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(FieldDescription.CreateStringField("DataSampleFormatCode", 255));
            Fields.Add(new FieldDescription("CdpFold", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("TraceSortingCode", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("NoOfTraces", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("NoOfInvalidTraces", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("SampleMin", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("SampleMax", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("OrigSampleMin", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("OrigSampleMax", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("DelayRecTime", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("SampleAvg", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("SampleStdDev", ArcGIS.Core.Data.FieldType.Double));
            // The histogram field gets a 100000-character limit, by far the largest in the list.
            Fields.Add(FieldDescription.CreateStringField("Histogram", 100000));
        }

        /// <summary>
        /// The base class never calls this. Each subclass must call it from its own constructor, or
        /// its specific fields are never added.
        /// </summary>
        protected abstract void InitializeSpecificFields();

        public abstract ShapeDescription GetShapeDescription(SpatialReference spatialReference);
    }

    /// <summary>
    /// Adds three double fields to the common ones and stores each line as a polyline.
    /// </summary>
    public sealed class SeismicLineFeatureClassFields : SeismicFeatureClassBaseFields
    {
        /// <summary>
        /// Calls InitializeSpecificFields after the base constructor has run, giving 36 fields in
        /// total.
        /// </summary>
        public SeismicLineFeatureClassFields() => InitializeSpecificFields();

        protected override void InitializeSpecificFields()
        {
            Fields.Add(new FieldDescription("SpMin", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("SpMax", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("SpStep", ArcGIS.Core.Data.FieldType.Double));
        }

        /// <summary>
        /// The class is created Z- and M-aware; the cube variant below sets the same flags.
        /// </summary>
        public override ShapeDescription GetShapeDescription(SpatialReference spatialReference) =>
            new ShapeDescription(GeometryType.Polyline, spatialReference) { HasM = true, HasZ = true };
    }

    /// <summary>
    /// Cubes add 14 fields: integer inline and crossline ranges, the origin and two corner
    /// coordinates as doubles, and two strings.
    /// </summary>
    public sealed class SeismicCubeFeatureClassFields : SeismicFeatureClassBaseFields
    {
        /// <summary>
        /// Likewise appends its fields after the common ones, for 47 fields in total.
        /// </summary>
        public SeismicCubeFeatureClassFields() => InitializeSpecificFields();

        protected override void InitializeSpecificFields()
        {
            Fields.Add(FieldDescription.CreateStringField("ProjectPath", 255));
            Fields.Add(FieldDescription.CreateStringField("OriginalCRS", 255));
            Fields.Add(new FieldDescription("InlMin", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("InlMax", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("InlStep", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("CrlMin", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("CrlMax", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("CrlStep", ArcGIS.Core.Data.FieldType.Integer));
            Fields.Add(new FieldDescription("OriginX", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("OriginY", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("EndFirstInlineX", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("EndFirstInlineY", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("EndFirstCrosslineX", ArcGIS.Core.Data.FieldType.Double));
            Fields.Add(new FieldDescription("EndFirstCrosslineY", ArcGIS.Core.Data.FieldType.Double));
        }

        /// <summary>
        /// Cubes are stored as polygons, unlike the polyline used for 2D lines.
        /// </summary>
        public override ShapeDescription GetShapeDescription(SpatialReference spatialReference) =>
            new ShapeDescription(GeometryType.Polygon, spatialReference) { HasM = true, HasZ = true };
    }
}
