/*
 * Supplies the schema pieces of an interpretation feature class: four attribute fields, and a
 * shape description whose geometry carries both Z and M values.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace Cyvelio
{
    /// <summary>
    /// Helper class for creating seismic interpretation feature class fields
    /// </summary>
    public class SeismicInterpretationFeatureClassFields
    {
        /// <summary>
        /// Fields to add to the seismic interpretation feature class
        /// </summary>
        public List<FieldDescription> Fields { get; }

        /// <summary>
        /// SetCount sizes the list to four entries, which are then filled through a span. Adding a
        /// field means raising capacityForUnchangedElements as well, or a span write past index 3
        /// throws.
        /// </summary>
        public SeismicInterpretationFeatureClassFields()
        {
            int capacityForUnchangedElements = 4;
            List<FieldDescription> fds = new(capacityForUnchangedElements);
            CollectionsMarshal.SetCount(fds, capacityForUnchangedElements);
            Span<FieldDescription> fds_span = CollectionsMarshal.AsSpan(fds);
            int ind = 0;
            
            fds_span[ind] = FieldDescription.CreateStringField("SeismicId",255);
            ind++;
            
            fds_span[ind] = FieldDescription.CreateStringField("Name",255);
            ind++;
            fds_span[ind] = FieldDescription.CreateStringField("InterpretationType",255);
            ind++;
            fds_span[ind] = new FieldDescription("LastModified", FieldType.Date);
            ind++;
            
            Fields = fds;
        }

        /// <summary>
        /// Polyline is only the default geometry type; any type passed in still gets HasZ and HasM.
        /// </summary>
        public ShapeDescription GetShapeDescription(SpatialReference spatialReference, GeometryType geometrytype= GeometryType.Polyline)
        {
            var shapeDescription = new ShapeDescription(geometrytype, spatialReference)
            {
                HasM = true, HasZ = true
            };
            return shapeDescription;
        }
    }
}
