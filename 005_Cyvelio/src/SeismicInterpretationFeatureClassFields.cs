/*
 * Describes the schema of a seismic interpretation feature class: three 255-character text
 * attribute fields, plus a shape description whose geometry carries both Z and M values.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;


namespace Cyvelio
{

    public class SeismicInterpretationFeatureClassFields
    {
        public List<FieldDescription> Fields { get; }

        public SeismicInterpretationFeatureClassFields()
        {
            int cnt = 3;

            var list = new List<FieldDescription>(cnt);
            // SetCount fills the list with null entries so the span can be written by index. cnt
            // must equal the number of assignments below, or nulls remain or an index goes out of
            // range.
            CollectionsMarshal.SetCount(list, cnt);
            var span = CollectionsMarshal.AsSpan(list);

            int idx = 0;

            span[idx] = FieldDescription.CreateStringField("SeismicId", 255); idx++;
            span[idx] = FieldDescription.CreateStringField("Name", 255); idx++;
            span[idx] = FieldDescription.CreateStringField("InterpretationType", 255); 

            Fields = list;
        }
        /// <summary>
        /// The geometry type defaults to polyline. Both Z and M are always enabled, whatever type
        /// is passed.
        /// </summary>
        public ShapeDescription GetShapeDescription(SpatialReference spatialReference, GeometryType  geometrytype = GeometryType.Polyline) 
        {
            return new ShapeDescription(geometrytype, spatialReference) { HasM = true, HasZ = true };
        }
    }
}
