/*
 * Static helpers over ArcGIS Pro geodatabase tables. They read schema details, run attribute and
 * spatial queries, turn rows into attribute dictionaries and JSON geometry, and create, copy or
 * delete feature classes in file geodatabases. For a joined table the schema helpers read the
 * join's origin table; the exception is field listing, which chains origin and destination fields.
 * A query enters through FeatureClassDoQuery, which buffers the filter geometry once and then asks
 * for a count, a list of object ids, or full features. For full features,
 * FeatureClassQueryFeatures runs the cursor and FeatureClassQueryFeaturesJson projects, clips,
 * generalizes and serializes each row. The class has no fields, so calls share no state.
 */
namespace Cyvelio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ArcGIS.Core.Data;
    using ArcGIS.Core.Data.DDL;
    using ArcGIS.Core.Data.Raster;
    using ArcGIS.Core.Geometry;
    using System.Text.Json.Nodes;
    using System.Text.Json;
    using System.Text.RegularExpressions;


    /// <summary>
    /// Every member is static, so the class is used through its type name and is never
    /// instantiated.
    /// </summary>
    public class FeatureClassUtils
    {
        /// <summary>
        /// FeatureClassDoQuery and FeatureClassGetInfo report this name. FeatureClassQueryIdsOnly
        /// uses it as the only column to read.
        /// </summary>
        public static string getFeatureClassObjectIdField(Table fclass)
        {
            // For a joined table, the definition comes from the join's origin table, the left
            // side.
            TableDefinition table_info;
            if (fclass.IsJoinedTable())
            {
                table_info = fclass.GetJoin().GetOriginTable().GetDefinition();
            }
            else
            {
                table_info = fclass.GetDefinition();
            }

            return table_info.GetObjectIDField();
        }

        /// <summary>
        /// For a joined table the origin table is cast to FeatureClass, so the explicit cast throws
        /// InvalidCastException when the origin is a plain table.
        /// </summary>
        public static GeometryType getFeatureClassShapeType(FeatureClass fclass)
        {
            FeatureClassDefinition table_info;
            if (fclass.IsJoinedTable())
            {
                table_info = ((FeatureClass)fclass.GetJoin().GetOriginTable()).GetDefinition();
            }
            else
            {
                table_info = fclass.GetDefinition();
            }

            return table_info.GetShapeType();
        }

        /// <summary>
        /// Resolved the same way as the shape type; getFeatureGeometry limits its query to this
        /// single column.
        /// </summary>
        public static string getFeatureClassShapeField(FeatureClass fclass)
        {
            FeatureClassDefinition table_info;
            if (fclass.IsJoinedTable())
            {
                table_info = ((FeatureClass)fclass.GetJoin().GetOriginTable()).GetDefinition();
            }
            else
            {
                table_info = fclass.GetDefinition();
            }
            return table_info.GetShapeField();
        }

        /// <summary>
        /// For a join the list is the origin's fields followed by the destination's, so low indices
        /// point into the origin and the rest into the destination. For example, 5 origin fields
        /// and 3 destination fields give indices 0-4 and 5-7. GetFieldIndexByName and the
        /// geometry-field lookups search this combined list.
        /// </summary>
        public static IReadOnlyList<Field> getFeatureClassFields(Table fclass)
        {
            if (fclass.IsJoinedTable())
            {
                Join join = fclass.GetJoin();
                Table oTable = join.GetOriginTable();
                Table dTable = join.GetDestinationTable();
                TableDefinition oTable_info = oTable.GetDefinition();
                TableDefinition dTable_info = dTable.GetDefinition();
                var p = oTable_info.GetFields();
                var q = dTable_info.GetFields();
                // Concat keeps both lists in order and keeps duplicate names, so a key field
                // present on both sides appears twice.
                List<Field> fields = p.Concat(q).ToList();
                return fields.AsReadOnly();

            }
            else
            {
                return fclass.GetDefinition().GetFields();
            }
        }

        /// <summary>
        /// Linear scan returning the first field whose name or alias equals the text, ignoring
        /// case; -1 means no match. Name and alias are tested in the same pass, so an earlier field
        /// whose alias matches wins over a later field whose name matches.
        /// </summary>
        public static int GetFieldIndexByName(IReadOnlyList<Field> fields, string attributeName)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (String.Equals(fields[i].Name, attributeName, System.StringComparison.OrdinalIgnoreCase) || String.Equals(fields[i].AliasName, attributeName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Opens a connection for the input item through the shared loader and reads the spatial
        /// reference from the definition. The connection is disposed on return, and only the
        /// spatial reference object is handed back.
        /// </summary>
        public static SpatialReference GetCrsFromFeatureClass(ProInputItem input)
        {
            using (var c = ProInputItemLoader.instance.getFeatureClassConnection(input))
            {

                return c.featureClass.GetDefinition().GetSpatialReference();
            }
        }

        /// <summary>
        /// Returns null for any table that is not a FeatureClass. FeatureClassQueryFeaturesJson
        /// then sees no coordinate system for a plain table and skips projection.
        /// </summary>
        public static SpatialReference getFeatureClassSpatialReference(Table fclass)
        {
            if (!(fclass is FeatureClass))
            {
                return null;
            }
            FeatureClassDefinition table_info;
            if (fclass.IsJoinedTable())
            {
                table_info = (FeatureClassDefinition)fclass.GetJoin().GetOriginTable().GetDefinition();
            }
            else
            {
                table_info = (FeatureClassDefinition)fclass.GetDefinition();
            }
            return table_info.GetSpatialReference();
        }

        /// <summary>
        /// A joined table is swapped for its origin table first, so the reported absolute URI is
        /// the left side's location.
        /// </summary>
        public static string getFeatureClassPath(Table fclass)
        {
            if (fclass.IsJoinedTable())
            {
                fclass = fclass.GetJoin().GetOriginTable();
            }
            return fclass.GetPath().AbsoluteUri;
        }

        /// <summary>
        /// Splits the path into its folder, which becomes the shapefile datastore's connection, and
        /// its file name, which is opened as the dataset. For example, C:\data\roads.shp opens
        /// roads.shp inside C:\data. The folder must form an absolute Uri, or the Uri constructor
        /// throws.
        /// </summary>
        public static FeatureClass OpenShapefile(string path)
        {
            var fsDatastore = new FileSystemDatastore(new FileSystemConnectionPath(new Uri(System.IO.Path.GetDirectoryName(path)), FileSystemDatastoreType.Shapefile));

            var fileName = System.IO.Path.GetFileName(path);
            return fsDatastore.OpenDataset<FeatureClass>(fileName);

        }



        /// <summary>
        /// Query a feature class for feature ids only.
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        private static List<long> FeatureClassQueryIdsOnly(
            Table featureClass,
            string where = null,
            List<long> objectIds = null,
            // esriGeometryPoint | esriGeometryMultipoint | esriGeometryPolyline | esriGeometryPolygon | esriGeometryEnvelope.
            Geometry filterGeometry = null,
            SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Undefined,
            double geometryFilterDistance = 0)
        {
            // Only the object id column is requested, so each row carries just the id that is read
            // below.
            var oidField = getFeatureClassObjectIdField(featureClass);
            var result = new List<long>();

            QueryFilter queryFilter;
            if (filterGeometry != null)
            {
                // The filter is projected into the table's own coordinate system before buffering,
                // so the buffer distance is in that system's units. A filter geometry without a
                // spatial reference is used as it is.
                var sref = FeatureClassUtils.getFeatureClassSpatialReference(featureClass);
                if (filterGeometry.SpatialReference != null && !filterGeometry.SpatialReference.IsEqual(sref))
                {
                    var projTransform = ProjectionTransformation.Create(filterGeometry.SpatialReference, sref);
                    filterGeometry = GeometryEngine.Instance.ProjectEx(filterGeometry, projTransform);
                }
                // A distance of zero or less leaves the filter unbuffered. FeatureClassDoQuery
                // always passes zero here because it has already buffered.
                if (geometryFilterDistance > 0)
                {
                    filterGeometry = GeometryEngine.Instance.Buffer(filterGeometry, geometryFilterDistance);
                }
                queryFilter = new SpatialQueryFilter
                {
                    WhereClause = where,
                    SubFields = oidField,
                    ObjectIDs = objectIds,
                    FilterGeometry = filterGeometry,
                    SpatialRelationship = filterGeometrySpatialRelationship
                };
            }
            else
            {
                queryFilter = new QueryFilter
                {
                    WhereClause = where,
                    SubFields = oidField,
                    ObjectIDs = objectIds,
                };
            }

            // The cursor is recycling, so the Row object is reused between MoveNext calls. Each id
            // is copied out with Convert.ToInt64 before moving on, which is why the values survive
            // after the cursor closes.
            using (var rowCursor = featureClass.Search(queryFilter, true))
            {
                // FindField is called once rather than per row because every row of one cursor has
                // the same layout.
                var index = rowCursor.FindField(oidField);
                // A where clause or filter that matches nothing gives an empty list, not null.
                while (rowCursor.MoveNext())
                {
                    using (Row row = rowCursor.Current)
                    {
                        var value = Convert.ToInt64(row[index]);
                        result.Add(value);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Query a feature class for the count of features only.
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        private static long FeatureClassQueryCountOnly(
            Table featureClass,
            string where = null,
            List<long> objectIds = null,
            Geometry filterGeometry = null,
            SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Undefined,
            double geometryFilterDistance = 0)
        {
            QueryFilter queryFilter;
            if (filterGeometry != null)
            {
                // The filter geometry is buffered in whatever coordinate system it already
                // carries; this method does no projection.
                if (geometryFilterDistance > 0)
                {
                    filterGeometry = GeometryEngine.Instance.Buffer(filterGeometry, geometryFilterDistance);
                }
                queryFilter = new SpatialQueryFilter
                {
                    WhereClause = where,
                    ObjectIDs = objectIds,
                    FilterGeometry = filterGeometry,
                    SpatialRelationship = filterGeometrySpatialRelationship
                };
            }
            else
            {
                queryFilter = new QueryFilter
                {
                    WhereClause = where,
                    ObjectIDs = objectIds,
                };
            }
            // GetCount applies the same where clause, id list and spatial test and returns the
            // number of matching rows; no subfields are needed for a count.
            return featureClass.GetCount(queryFilter);
        }

        /// <summary>
        /// Maps the REST-style relation names to the SDK enum by exact, case-sensitive comparison.
        /// Null, differently cased text or any other text falls through to Undefined; for example,
        /// esrispatialrelwithin gives Undefined.
        /// </summary>
        public static SpatialRelationship stringToSpatialRelationship(string str)
        {
            if (str == "esriSpatialRelIntersects")
            {
                return SpatialRelationship.Intersects;
            }
            else if (str == "esriSpatialRelCrosses")
            {
                return SpatialRelationship.Crosses;
            }
            else if (str == "esriSpatialRelEnvelopeIntersects")
            {
                return SpatialRelationship.EnvelopeIntersects;
            }
            else if (str == "esriSpatialRelIndexIntersects")
            {
                return SpatialRelationship.IndexIntersects;
            }
            else if (str == "esriSpatialRelOverlaps")
            {
                return SpatialRelationship.Overlaps;
            }
            else if (str == "esriSpatialRelTouches")
            {
                return SpatialRelationship.Touches;
            }
            else if (str == "esriSpatialRelWithin")
            {
                return SpatialRelationship.Within;
            }
            else
            {
                return SpatialRelationship.Undefined;
            }
        }

        /// <summary>
        /// Chooses the builder by REST geometry type name and parses the JSON with it. Matching is
        /// exact and case-sensitive. An unknown name throws with a message that lists the accepted
        /// names.
        /// </summary>
        public static Geometry jsonToGeometry(string geometryType, string geometryJson)
        {
            if (geometryType == "esriGeometryPolyline")
            {
                return PolylineBuilderEx.FromJson(geometryJson);
            }
            else if (geometryType == "esriGeometryPolygon")
            {
                return PolygonBuilderEx.FromJson(geometryJson);
            }
            else if (geometryType == "esriGeometryMultipoint")
            {
                return MultipointBuilderEx.FromJson(geometryJson);
            }
            else if (geometryType == "esriGeometryEnvelope")
            {
                return EnvelopeBuilderEx.FromJson(geometryJson);
            }
            else if (geometryType == "esriGeometryPoint")
            {
                return MapPointBuilderEx.FromJson(geometryJson);
            }
            else
            {
                throw new Exception("Unknown geometry type: " + geometryType + " should be : esriGeometryPoint | esriGeometryMultipoint | esriGeometryPolyline | esriGeometryPolygon | esriGeometryEnvelope");
            }
        }

        /// <summary>
        /// Result of a feature query: features with attributes and geometry, their extent and the spatial reference.
        /// </summary>
        public struct QueryFeaturesResult
        {
            /// <summary>
            /// Rows in cursor order. Each holds an attribute dictionary and, when geometry was
            /// requested, its JSON.
            /// </summary>
            public List<FeaturePair> features;
            /// <summary>
            /// Union of the extents of all shapes read, after projection. It stays null when no
            /// shape was read, for example when neither geometry nor extent was requested, or when
            /// every shape was null.
            /// </summary>
            public Envelope extent;
            /// <summary>
            /// The output system when shapes were projected; otherwise the table's own system,
            /// which is null for a plain table.
            /// </summary>
            public SpatialReference spatialReference;
        }

        /// <summary>
        /// Runs the cursor query and turns each feature into a FeaturePair. For each feature it
        /// projects the shape into the output system and grows the shared extent. It then either
        /// replaces the shape by its envelope, or clips it to the filter and generalizes lines and
        /// polygons. The extent is taken before clipping and generalizing, so it bounds whole
        /// shapes rather than the returned pieces.
        /// </summary>
        private static QueryFeaturesResult FeatureClassQueryFeaturesJson(
            Table table,
            string where = null,
            List<string> outFields = null,
            bool returnGeometry = false,
            SpatialReference outSR = null,
            List<long> objectIds = null,
            Geometry filterGeometry = null,
            SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Undefined,
            double geometryFilterDistance = 0,
            double maxAllowableOffset = 0,
            bool returnExtentOnly = false,
            bool returnEnvelope = false)
        {
            if (filterGeometry != null)
            {
                // The filter is moved into the requested output system, not the table's system.
                // When outSR is null the filter keeps its own coordinates.
                if (filterGeometry.SpatialReference != null && outSR != null && !filterGeometry.SpatialReference.IsEqual(outSR))
                {
                    var filterTransform = ProjectionTransformation.Create(filterGeometry.SpatialReference, outSR);
                    filterGeometry = GeometryEngine.Instance.ProjectEx(filterGeometry, filterTransform);
                }
                // The distance is used as given here. FeatureClassDoQuery buffers first and passes
                // zero, so a filter arriving from that entry point is not grown again.
                if (geometryFilterDistance > 0)
                {
                    filterGeometry = GeometryEngine.Instance.Buffer(filterGeometry, geometryFilterDistance);
                    // After buffering, the filter is also simplified with a tolerance of one tenth
                    // of maxAllowableOffset; for example, 5 gives 0.5. This affects only the
                    // filter, not the returned shapes.
                    if (maxAllowableOffset != 0)
                    {
                        filterGeometry = GeometryEngine.Instance.Generalize(filterGeometry, maxAllowableOffset * 0.1, false, false);
                    }
                }
            }
            // The returned sequence is lazy and backed by a recycling cursor. Each feature must
            // therefore be fully used inside the loop below before the next one is read.
            var features = FeatureClassQueryFeatures(table, where, outFields, returnGeometry, objectIds, filterGeometry, filterGeometrySpatialRelationship, geometryFilterDistance, maxAllowableOffset, returnExtentOnly, returnEnvelope);
            var fieldPairs = new List<FeaturePair>();
            Envelope extent = null;

            // With no output system requested, the table's own system is used, so projTransform
            // stays null and shapes come back unchanged.
            if (outSR == null)
            {
                outSR = FeatureClassUtils.getFeatureClassSpatialReference(table);
            }

            ProjectionTransformation projTransform = null;
            var inSR = getFeatureClassSpatialReference(table);
            // A transformation is built only when both systems exist and differ. A plain table has
            // no inSR and is never projected.
            if (inSR != null && outSR != null && !outSR.Equals(inSR))
            {
                projTransform = ProjectionTransformation.Create(inSR, outSR);
            }

            foreach (var feature in features)
            {
                Geometry geometry = null;
                // returnExtentOnly still needs the shape so it can grow the extent, even when no
                // geometry is returned.
                if (returnGeometry || returnExtentOnly)
                {
                    geometry = feature.GetShape();
                    if (geometry != null)
                    {
                        if (projTransform != null)
                        {
                            geometry = GeometryEngine.Instance.ProjectEx(geometry, projTransform);
                        }
                        // The first shape seeds the extent and later shapes widen it with Union;
                        // for example, x ranges 0-10 and 5-20 give 0-20.
                        if (extent == null)
                        {
                            extent = geometry.Extent;
                        }
                        else
                        {
                            extent = extent.Union(geometry.Extent);
                        }
                        // Envelope mode returns the projected bounding box and skips clipping and
                        // generalizing.
                        if (returnEnvelope)
                        {
                            geometry = geometry.Extent;
                        }
                        else
                        {
                            // Clipping keeps only the part of the shape inside the filter. A line
                            // crossing a buffer zone, for example, comes back cut at the zone's
                            // edge.
                            if (filterGeometry != null)
                            {
                                geometry = GeometryEngine.Instance.Intersection(geometry, filterGeometry);
                            }
                            // Only polylines and polygons are generalized; points, multipoints and
                            // multipatches keep every vertex.
                            if (geometry.GeometryType == GeometryType.Polyline || geometry.GeometryType == GeometryType.Polygon)
                            {
                                if (maxAllowableOffset != 0)
                                {
                                    // Z-aware shapes go through the 3D generalizer so their
                                    // heights are kept.
                                    if (geometry.HasZ)
                                    {
                                        geometry = GeometryEngine.Instance.Generalize3D(geometry, maxAllowableOffset);
                                    }
                                    else
                                    {
                                        geometry = GeometryEngine.Instance.Generalize(geometry, maxAllowableOffset, false, false);
                                    }
                                }
                            }
                        }
                    }
                }

                var fieldPair = new FeaturePair();
                var attributes = new Dictionary<string, object>();
                var allFields = feature.GetFields();
                // A list containing * anywhere, after trimming, keeps all fields. Otherwise a
                // field is kept when its name matches a listed name ignoring case; for example,
                // NAME keeps a field called Name.
                if (outFields != null && outFields.Count > 0 && !outFields.Any(f => f.Trim() == "*"))
                {
                    allFields = allFields.Where(f => outFields.Contains(f.Name, StringComparer.OrdinalIgnoreCase));
                }
                foreach (var field in allFields)
                {
                    // skip SHAPE
                    if (field.FieldType == FieldType.Geometry)
                    {
                        continue;
                    }
                    var propName = field.Name;
                    // Names with a double underscore, such as Shape__Length, are looked up and
                    // reported as Shape_Length. If the row has no field under the
                    // single-underscore name, FindField gives -1 and the attribute is left out.
                    if (propName.ToLower() == "shape__length" || propName.ToLower() == "shape__area")
                    {
                        propName = propName.Replace("__", "_");
                    }

                    var fieldIndex = feature.FindField(propName);
                    if (fieldIndex != -1)
                    {
                        // The value is stored as read from the row, without conversion.
                        attributes[propName] = feature[fieldIndex];
                    }
                }
                fieldPair.attributes = attributes;
                if (returnGeometry && geometry != null)
                {
                    // Multipatches use the custom patch layout from multipatchToJson. Every other
                    // type goes through the SDK's JSON export without its spatial reference, which
                    // the result reports once instead.
                    if (geometry.GeometryType == GeometryType.Multipatch)
                    {
                        fieldPair.geometry = multipatchToJson(geometry as Multipatch);
                    }
                    else
                    {
                        var geoJsonString = GeometryEngine.Instance.ExportToJson(JsonExportFlags.JsonExportSkipCRS, geometry);
                        // The exported string is parsed back into a JsonObject so that it nests as
                        // an object in the response rather than as an escaped string.
                        var jsonObject = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(geoJsonString);
                        fieldPair.geometry = jsonObject;
                    }
                }
                fieldPairs.Add(fieldPair);
            }
            var qfr = new QueryFeaturesResult();
            qfr.features = fieldPairs;
            qfr.extent = extent;
            // Reports the system the shapes are actually in: outSR when a transformation ran,
            // otherwise the table's own.
            qfr.spatialReference = projTransform != null ? outSR : inSR;
            return qfr;
        }

        /// <summary>
        /// Convert an array of floats to a base64 encoded string.
        /// </summary>
        /// <param name="floats"></param>
        /// <returns></returns>
        private static string FloatArrayToBase64(float[] floats)
        {
            // Each float takes four bytes; for example, three floats become 12 bytes and then a
            // 16-character Base64 string. BlockCopy copies raw memory, so the bytes follow the
            // machine's native byte order.
            byte[] bytes = new byte[floats.Length * sizeof(float)];
            Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// The alpha channel is dropped; a colour with R 255, G 128, B 0 becomes rgb(255, 128, 0).
        /// Material transparency is written as its own member in multipatchToJson.
        /// </summary>
        public static string ColorToCssRgbString(System.Windows.Media.Color color)
        {
            return $"rgb({color.R}, {color.G}, {color.B})";
        }
        /// <summary>
        /// Writes each patch as compact arrays: positions, and optionally normals and texture
        /// coordinates, as Base64 float data. Shared materials go into a second array that patches
        /// point into by index. The result has two members, patches and materials; materials is
        /// null when the shape has none.
        /// </summary>
        public static JsonObject multipatchToJson(Multipatch geometry)
        {

            var jsonArray = new JsonArray();
            // Geometry
            var partCount = geometry.PartCount;
            var vertexPoints = geometry.Points;
            // Patch types and point ranges are read per part index, and all parts share the one
            // vertex list read above.
            for (int i = 0; i < partCount; i++)
            {
                var p = new JsonObject();
                var patchType = geometry.GetPatchType(i);

                if (geometry.HasMaterials)
                {
                    var p_matIndex = geometry.GetPatchMaterialIndex(i);
                    // The patch refers to its material by position in the materials array built
                    // below. This member is written only when the shape has materials.
                    p["materialIndex"] = p_matIndex;
                }
                p["patchType"] = patchType.ToString();

                var pointCount = geometry.GetPatchPointCount(i);
                var startPointIndex = geometry.GetPatchStartPointIndex(i);

                // The patch's first vertex serves as its local origin. A patch whose first vertex
                // is null is left out of the output entirely.
                var origin = vertexPoints[startPointIndex];
                if (origin != null)
                {
                    // Three floats per vertex, laid out as x, y, z, x, y, z.
                    var positionArray = new float[pointCount * 3];

                    for (int j = 0; j < pointCount; j++)
                    {
                        var point = vertexPoints[startPointIndex + j];
                        // A null vertex leaves its three slots at zero.
                        if (point != null)
                        {
                            // X and Y are stored as offsets from the origin, which keeps them
                            // small enough for float precision on large map coordinates; Z is
                            // stored as is. For example, origin (500000, 4000000, 12) and vertex
                            // (500003, 4000004, 15) store (3, 4, 15).
                            positionArray[j * 3] = (float)(point.X - origin.X);
                            positionArray[j * 3 + 1] = (float)(point.Y - origin.Y);
                            positionArray[j * 3 + 2] = (float)point.Z;
                        }

                    }

                    // The origin's full double X and Y are written as the part position, so a
                    // reader adds them back to each offset.
                    p["partPosition"] = new JsonArray(origin.X, origin.Y);
                    p["positions"] = FloatArrayToBase64(positionArray);

                    if (geometry.HasNormals)
                    {
                        // One normal per vertex, also laid out as x, y, z.
                        var normalArray = new float[pointCount * 3];
                        for (int j = 0; j < pointCount; j++)
                        {
                            var normal = geometry.GetPatchNormal(i, j);
                            normalArray[j * 3] = (float)normal.X;
                            normalArray[j * 3 + 1] = (float)normal.Y;
                            normalArray[j * 3 + 2] = (float)normal.Z;
                        }
                        p["normals"] = FloatArrayToBase64(normalArray);
                    }

                    // The texture array has room for one coordinate pair per vertex, but is filled
                    // only up to the smaller of the texture vertex count and the point count;
                    // remaining pairs stay zero. For example, 4 points and 3 texture vertices
                    // leave the last pair as 0, 0.
                    var texCoordPointCount = geometry.GetPatchTextureVertexCount(i);
                    if (geometry.HasTextures)
                    {
                        var texCoordArray = new float[pointCount * 2];
                        for (int j = 0; j < texCoordPointCount && j < pointCount; j++)
                        {
                            var coord = geometry.GetPatchTextureCoordinate(i, j);
                            texCoordArray[j * 2] = (float)coord.X;
                            texCoordArray[j * 2 + 1] = (float)coord.Y;
                        }
                        p["texcoords"] = FloatArrayToBase64(texCoordArray);
                    }

                    jsonArray.Add(p);
                }
            }

            // Material
            JsonArray jsonMatArray = null;
            // Materials are written once for the whole shape, in index order, so a patch's
            // materialIndex selects its entry.
            if (geometry.HasMaterials)
            {
                jsonMatArray = new JsonArray();

                var matCount = geometry.MaterialCount;
                for (int i = 0; i < matCount; i++)
                {
                    var jsonMat = new JsonObject
                {
                    { "color", ColorToCssRgbString(geometry.GetMaterialColor(i)) },
                    { "edgeColor", ColorToCssRgbString(geometry.GetMaterialEdgeColor(i)) },
                    { "shininess", geometry.GetMaterialShininess(i) },
                    { "transparency", geometry.GetMaterialTransparencyPercent(i) },
                    { "cullBackFace", geometry.IsMaterialCullBackFace(i) }
                };

                    // Textured materials also carry the image size, bytes per pixel and
                    // compression name. When texture bytes exist they are added as Base64; an
                    // empty byte array is left out.
                    if (geometry.IsMaterialTextured(i))
                    {
                        jsonMat["isTextured"] = true;
                        jsonMat["textureBytesPerPixel"] = geometry.GetMaterialTextureBytesPerPixel(i);
                        jsonMat["textureWidth"] = geometry.GetMaterialTextureColumnCount(i);
                        jsonMat["textureHeight"] = geometry.GetMaterialTextureRowCount(i);
                        jsonMat["textureCompression"] = geometry.GetMaterialTextureCompressionType(i).ToString();

                        var textureBytes = geometry.GetMaterialTexture(i);
                        if (textureBytes != null && textureBytes.Length > 0)
                        {
                            jsonMat["texture"] = Convert.ToBase64String(textureBytes);
                        }
                    }
                    else
                    {
                        jsonMat["isTextured"] = false;
                    }

                    jsonMatArray.Add(jsonMat);
                }

            }


            return new JsonObject
        {
            { "patches", jsonArray },
            { "materials", jsonMatArray }
        };
        }
        /// <summary>
        /// Lazy: shapes are read as the caller enumerates, and features with a null shape
        /// contribute nothing.
        /// </summary>
        public static IEnumerable<MapPoint> GetPointsFromFeatures(IEnumerable<Feature> features)
        {
            foreach (var feature in features)
            {
                Geometry geometry = feature.GetShape();
                if (geometry != null)
                {
                    foreach (var point in GetPointsFromGeometry(geometry))
                    {
                        yield return point;
                    }
                }
            }
        }
        /// <summary>
        /// Yields the vertices of points, multipoints, polylines and polygons. Any other type, such
        /// as an envelope or a multipatch, yields nothing, and null matches no case and also yields
        /// nothing.
        /// </summary>
        public static IEnumerable<MapPoint> GetPointsFromGeometry(Geometry geometry)
        {
            switch (geometry)
            {
                case MapPoint mapPoint:
                    yield return mapPoint;
                    break;
                case Multipoint multipoint:
                    foreach (var p in multipoint.Points)
                    {
                        yield return p;
                    }
                    break;
                case Polyline polyline:
                    foreach (var p in polyline.Points)
                    {
                        yield return p;
                    }
                    break;
                case Polygon polygon:
                    foreach (var p in polygon.Points)
                    {
                        yield return p;
                    }
                    break;
            }
        }

        /// <summary>
        /// Query a feature class for features matching a where clause, object ids and an optional filter geometry.
        /// </summary>
        /// <param name="featureClass"></param>
        /// <returns></returns>
        public static IEnumerable<Feature> FeatureClassQueryFeatures(
            Table featureClass,
            string where = null,
            List<string> outFields = null,
            bool returnGeometry = false,
            List<long> objectIds = null,
            Geometry filterGeometry = null,
            SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Undefined,
            double geometryFilterDistance = 0,
            double maxAllowableOffset = 0,
            bool returnExtentOnly = false,
            bool returnEnvelope = false
        )
        {

            // Here * is recognized only when it is the exact, untrimmed first entry; the list is
            // then dropped so all columns are fetched. A list such as NAME, * is passed on as
            // listed names.
            if (outFields != null && outFields.Count() > 0 && outFields.First() == "*")
            {
                outFields = null;
            }
            var fields = getFeatureClassFields(featureClass);
            string featureClassGeometryField = null;
            // The | operator binds tighter than &&, so this reads as: the table is a feature
            // class, and geometry or an extent was requested.
            if (featureClass is FeatureClass && returnGeometry| returnExtentOnly)
            {
                // The geometry field is found in the combined field list, so for a joined table it
                // is the first geometry field of either side, origin first.
                featureClassGeometryField = fields.ToList().Find(field => field.FieldType == FieldType.Geometry).Name;
            }
            string subFields = "";
            if (outFields != null && outFields.Count() > 0)
            {
                if (featureClassGeometryField != null)
                {
                    // The geometry field is appended to the caller's own list, so that list gains
                    // the shape name after the call. This puts the shape among the fetched
                    // columns.
                    outFields.Add(featureClassGeometryField);
                }

                // Entries are trimmed and comma-joined for SubFields. For example, " NAME" and
                // "AGE " plus SHAPE give NAME,AGE,SHAPE.
                outFields = outFields.Select(f => f.Trim()).ToList();
                subFields = string.Join(",", outFields);
            }

            QueryFilter queryFilter;
            if (filterGeometry != null)
            {
                // A positive distance grows the filter in its own coordinate units before it is
                // handed to the geodatabase.
                if (geometryFilterDistance > 0)
                {
                    filterGeometry = GeometryEngine.Instance.Buffer(filterGeometry, geometryFilterDistance);
                    if (maxAllowableOffset != 0)
                    {
                        // The tolerance is one tenth of maxAllowableOffset, which simplifies only
                        // the buffered filter.
                        filterGeometry = GeometryEngine.Instance.Generalize(filterGeometry, maxAllowableOffset * 0.1, false, false);
                    }
                }
                queryFilter = new SpatialQueryFilter
                {
                    WhereClause = where,
                    SubFields = subFields,
                    ObjectIDs = objectIds,
                    FilterGeometry = filterGeometry,
                    SpatialRelationship = filterGeometrySpatialRelationship
                };
            }
            else
            {
                queryFilter = new QueryFilter
                {
                    WhereClause = where,
                    SubFields = subFields,
                    ObjectIDs = objectIds,
                };
            }


            // The cursor is recycling, and the yield sits inside the using blocks. Each feature is
            // therefore disposed when the caller asks for the next one, and the cursor closes when
            // enumeration ends or is disposed. Callers must copy what they need before advancing.
            using (var rowCursor = featureClass.Search(queryFilter, true))
            {

                while (rowCursor.MoveNext())
                {
                    using (Row row = rowCursor.Current)
                    {

                        // For a plain table the row is not a Feature, so null is yielded.
                        yield return row as Feature;
                    }
                }
            }
        }


        /// <summary>
        /// Get the geometry of a feature by its object id, optionally in another spatial reference.
        /// </summary>
        /// <param name="dbpath"></param>
        /// <param name="featureclassname"></param>
        /// <param name="objectId"></param>
        /// <param name="outSR"></param>
        /// <returns></returns>
        public static Geometry getFeatureGeometry(string dbpath, string featureclassname, long objectId, string outSR = null)
        {


            using (var connection = new TableConnection(dbpath, featureclassname))
            {
                var shapeField = getFeatureClassShapeField(connection.featureClass);
                var queryFilter = new QueryFilter
                {
                    SubFields = shapeField,
                    ObjectIDs = new List<long> { objectId }
                };
                // outSR is spatial-reference JSON; the query returns the shape already projected
                // into that system.
                if (outSR != null)
                {
                    SpatialReference spatialReference = SpatialReferenceBuilder.FromJson(outSR);
                    queryFilter.OutputSpatialReference = spatialReference;
                }
                using (var rowCursor = connection.featureClass.Search(queryFilter, true))
                {
                    // Only the first match is read. When no row has the id, Current is null, the
                    // type test fails and null is returned.
                    rowCursor.MoveNext();

                    // All feature classes inherit from Table.
                    using (var row = rowCursor.Current)
                    {
                        if (!(row is Feature feature))
                        {
                            return null;
                        }

                        Geometry geometry = feature.GetShape();
                        if (geometry == null)
                        {
                            return null;
                        }
                        return geometry;
                    }
                }
            }

        }



        /// <summary>
        /// Reads every matching shape, projected by the query into sref when one is given, and
        /// breaks polylines and polygons into 3D segments. It builds a search tree tagged with the
        /// system those segments are in. Other geometry types add no segments.
        /// </summary>
        public static PolyLineSearchTree GetPolylineSearchTree(FeatureClass fc, string where = null, SpatialReference sref = null)
        {

            var allLineSegments = new List<LineSegment3D>();

            // A null where clause selects all rows.
            var queryFilter = new QueryFilter { WhereClause = where };
            if (sref != null)
            {
                queryFilter.OutputSpatialReference = sref;
            }
            var fieldName = getFeatureClassFields(fc).ToList().Find(field => field.FieldType == FieldType.Geometry).Name;
            queryFilter.SubFields = fieldName;
            using (var rowCursor = fc.Search(queryFilter, true))
            {
                while (rowCursor.MoveNext())
                {
                    using (var row = rowCursor.Current)
                    {
                        IEnumerable<LineSegment3D> lineSegments = GeometryToLineSegments((row as Feature).GetShape());
                        allLineSegments.AddRange(lineSegments);
                    }
                }
                // The tree's CRS is sref when the query projected into it, otherwise the class's
                // own system, so it always matches the segment coordinates.
                var resultCrs = sref != null ? sref : getFeatureClassSpatialReference(fc);
                return new PolyLineSearchTree(allLineSegments.ToArray(), resultCrs);
            }
        }


        /// <summary>
        /// Entry point for a REST-style query. Exactly one mode runs: a count when returnCountOnly
        /// is set, otherwise object ids when returnIdsOnly is set, otherwise features with field
        /// descriptions. Count wins when both flags are set. The object id field name is reported
        /// in every mode.
        /// </summary>
        public static QueryResult FeatureClassDoQuery(
            Table fclass,
            string where = null,
            List<string> outFields = null,
            bool returnGeometry = false,
            SpatialReference outSR = null,
            List<long> objectIds = null,
            bool returnIdsOnly = false,
            bool returnCountOnly = false,
            // esriGeometryPoint | esriGeometryMultipoint | esriGeometryPolyline | esriGeometryPolygon | esriGeometryEnvelope.
            Geometry filterGeometry = null,
            SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Undefined,
            double geometryFilterDistance = 0,
            double maxAllowableOffset = 0,
            bool returnExtentOnly = false,
            bool returnEnvelope = false,
            string geometryFilterDistanceUnits = "" // esriSRUnit_Meter | esriSRUnit_Foot
        )
        {


            // do the buffer now because esri GeodesicBuffer can work with units
            if (filterGeometry != null && geometryFilterDistance > 0)
            {
                // The units string selects the buffer kind: esriSRUnit_Meter uses a geodesic
                // buffer. Any other value, including the empty default, uses a planar buffer in
                // the units of the filter's coordinate system.
                if (geometryFilterDistanceUnits == "esriSRUnit_Meter")
                {
                    filterGeometry = GeometryEngine.Instance.GeodesicBuffer(filterGeometry, geometryFilterDistance);
                }
                else
                {
                    filterGeometry = GeometryEngine.Instance.Buffer(filterGeometry, geometryFilterDistance);
                }
                // Zeroing the distance stops the helpers below from buffering the already-buffered
                // filter again.
                geometryFilterDistance = 0;
            }

            var result = new QueryResult();
            result.objectIdFieldName = getFeatureClassObjectIdField(fclass);

            if (returnCountOnly)
            {
                var count = FeatureClassQueryCountOnly(fclass, where,
                                objectIds,
                                filterGeometry,
                                filterGeometrySpatialRelationship,
                                geometryFilterDistance);
                result.count = count;
            }
            else if (returnIdsOnly)
            {
                var ids = FeatureClassQueryIdsOnly(fclass, where,
            objectIds,
            filterGeometry,
            filterGeometrySpatialRelationship,
            geometryFilterDistance);
                result.objectIds = ids;

            }
            else
            {
                // Field descriptions cover every field of the table, including joined destination
                // fields, even when outFields asks for fewer.
                var fields = getFeatureClassFields(fclass).Select(f => SimpleFieldDescriptionHelper.FromField(f)).ToList();
                result.fields = fields;
                var queryResult = FeatureClassQueryFeaturesJson(fclass, where,

                            outFields,
                            returnGeometry,
                            outSR,
                            objectIds,
                            filterGeometry,
                            filterGeometrySpatialRelationship,
                            geometryFilterDistance,
                            maxAllowableOffset,
                            returnExtentOnly,
                            returnEnvelope);
                var fieldPairs = queryResult.features;
                // The extent is reported only when at least one feature came back and at least one
                // shape was read.
                if (fieldPairs.Count > 0)
                {
                    if (queryResult.extent != null)
                    {
                        var jsonObject = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(queryResult.extent.ToJson(false));
                        result.extent = jsonObject;
                    }
                }

                result.features = fieldPairs;
                // Geometry type and spatial reference are set only for feature classes; for a
                // plain table they stay unset.
                if (fclass is FeatureClass)
                {
                    // Envelope mode reports Envelope as the type because each returned shape was
                    // replaced by its bounding box.
                    if (returnEnvelope)
                    {
                        result.geometryType = GeometryType.Envelope.ToString();
                    }
                    else
                    {
                        result.geometryType = getFeatureClassShapeType((FeatureClass)fclass).ToString();
                    }
                    // The spatial reference reported is the one the geometry was returned in.
                    result.spatialReference = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(queryResult.spatialReference.ToJson());
                }
            }
            return result;
        }

        /// <summary>
        /// Convert a Json dictionary of {string : JsonElement} to a dictionary of {string : object}.
        /// </summary>
        /// <param name="fcDefinition"></param>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public static Dictionary<string, object> jsonDictionaryToTypedDictionary(FeatureClassDefinition fcDefinition,
                                                                                Dictionary<string, JsonElement> attributes)
        {
            // A null dictionary gives null rather than an empty dictionary.
            if (attributes == null)
            {
                return null;
            }

            var typedDictionary = new Dictionary<string, object>();

            foreach (var attribute in attributes)
            {
                var valueElement = attribute.Value;
                // Keys that are not fields of the class are dropped, as are fields of any type
                // other than Double, Integer, String and Date.
                var fieldIndex = fcDefinition.FindField(attribute.Key);
                if (fieldIndex >= 0)
                {
                    var fieldType = fcDefinition.GetFields()[fieldIndex].FieldType;

                    if (fieldType == FieldType.Double)
                    {
                        // GetDouble and GetInt64 throw InvalidOperationException when the JSON
                        // value is not a number, for example a quoted "12" or a JSON null.
                        typedDictionary[attribute.Key] = valueElement.GetDouble();
                    }
                    else if (fieldType == FieldType.Integer)
                    {
                        typedDictionary[attribute.Key] = valueElement.GetInt64(); ;
                    }
                    else if (fieldType == FieldType.String)
                    {
                        // ToString gives the text of a JSON string, and the raw text for numbers;
                        // for example, 42 becomes "42".
                        typedDictionary[attribute.Key] = valueElement.ToString();
                    }
                    else if (fieldType == FieldType.Date)
                    {
                        // GetDateTime expects an ISO 8601 string and throws otherwise. The parsed
                        // time is converted to the machine's local time before it is stored.
                        var dt = valueElement.GetDateTime().ToLocalTime();
                        typedDictionary[attribute.Key] = dt;
                    }
                }
            }

            return typedDictionary;
        }

        /// <summary>
        /// Get the value of a single attribute of a feature.
        /// </summary>
        /// <param name="featureClass"></param>
        /// <param name="objectId"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static object getFeatureAttribute(Table featureClass, long objectId, string attribute)
        {
            var objectIds = new List<long>();
            objectIds.Add(objectId);
            var outFields = new List<string>();
            outFields.Add(attribute);
            // Reuses the feature path with one id, one field and no geometry. The id must match
            // exactly one feature.
            var queryResult = FeatureClassQueryFeaturesJson(featureClass, outFields: outFields, objectIds: objectIds);
            if (queryResult.features.Count == 1)
            {
                var pair = queryResult.features[0];
                // Exactly one attribute is expected. A field name that matches nothing is filtered
                // out, leaving zero attributes and the attribute-not-found error.
                if (pair.attributes.Count == 1)
                {
                    return pair.attributes.First().Value;
                }
                else
                {
                    throw new Exception("Attribute was not found: " + attribute);
                }
            }
            else
            {
                throw new Exception("Feature was not found");
            }

        }

        [CLSCompliant(false)]
        public static FeatureClassInfo FeatureClassGetInfo(FeatureClass fclass)
        {

            // Gathers extent, location, id field, id, name, geometry type, spatial reference and
            // field descriptions into one FeatureClassInfo. Extent and spatial reference go
            // through their SDK JSON export and are parsed into JsonObject.
            var extent = fclass.GetExtent();
            var extentJsonObject = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(extent.ToJson(false));

            var info = new FeatureClassInfo
            {
                extent = extentJsonObject,
                URI = getFeatureClassPath(fclass),
                objectIdFieldName = getFeatureClassObjectIdField(fclass),
                id = fclass.GetID(),
                name = fclass.GetName(),
                geometryType = getFeatureClassShapeType(fclass).ToString(),
                spatialReference = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(getFeatureClassSpatialReference(fclass).ToJson())
            };
            var fields = getFeatureClassFields(fclass).Select(f => SimpleFieldDescriptionHelper.FromField(f)).ToList();
            info.fields = fields;
            return info;
        }

        /// <summary>
        /// Null input, or any type other than polyline or polygon, falls through both tests and
        /// returns an empty list.
        /// </summary>
        public static IEnumerable<LineSegment3D> GeometryToLineSegments(Geometry geo)
        {
            var result = new List<LineSegment3D>();


            // Only polylines and polygons give segments. Points, multipoints, other types and an
            // empty shape yield an empty list rather than an error.
            ICollection<Segment> segments = new List<Segment>();
            if (geo?.GeometryType == GeometryType.Polyline)
            {
                (geo as Polyline).GetAllSegments(ref segments);
            }
            else if (geo?.GeometryType == GeometryType.Polygon)
            {
                (geo as Polygon).GetAllSegments(ref segments);
            }
            foreach (var segment in segments)
            {
                // Each segment becomes one 3D line from its start point to its end point, so a
                // curve is reduced to its two ends. For example, a polyline with 4 vertices gives
                // 3 segments.
                result.Add(new(new(segment.StartPoint.X, segment.StartPoint.Y, segment.StartPoint.Z), new(segment.EndPoint.X, segment.EndPoint.Y, segment.EndPoint.Z)));
            }
            return result;
        }


        /// <summary>
        /// Returns baseName unchanged when no feature class has that name; otherwise it counts up a
        /// numeric suffix until it finds a free name.
        /// </summary>
        public static string GetUniqueFeatureClassName(string gdbPath, string baseName)
        {
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
            {
                var infos = geodatabase.GetDefinitions<FeatureClassDefinition>();
                var existingNames = infos.Select(fc => fc.GetName()).ToList();

                var newName = baseName;
                int counter = 1;

                // If baseName already contains a number suffix, extract the base part
                var match = System.Text.RegularExpressions.Regex.Match(baseName, @"^(.*?)(?:_(\d+))?$");
                // The lazy first group and the optional underscore-digits group split a trailing
                // _N off. Horizon_3 gives Horizon and 3, so counting starts at 4; Horizon has no
                // digits, so counting starts at 1. The pattern matches any input.
                if (match.Success)
                {
                    baseName = match.Groups[1].Value; // Extract the base name without number
                    if (!string.IsNullOrEmpty(match.Groups[2].Value))
                    {
                        counter = int.Parse(match.Groups[2].Value) + 1; // Start from the next number
                    }
                }

                // The comparison is exact and case-sensitive. For example, with Horizon_3 and
                // Horizon_4 taken, input Horizon_3 returns Horizon_5.
                while (existingNames.Contains(newName))
                {
                    newName = $"{baseName}_{counter}";
                    counter++;
                }

                return newName;
            }
        }

        /// <summary>
        /// Check if a feature class exists in the file geodatabase.
        /// </summary>
        /// <param name="gdbPath">Path to the file geodatabase.</param>
        /// <param name="featureClassName">Name of the feature class to check.</param>
        /// <returns>True if the feature class exists, false otherwise.</returns>
        public static bool Exists(string gdbPath, string featureClassName)
        {
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
            {
                var infos = geodatabase.GetDefinitions<FeatureClassDefinition>();
                var names = infos.Select(fc => fc.GetName()).ToList();
                // Only feature class definitions are listed, so a table or raster with this name
                // is not found; the match is case-sensitive.
                return names.Contains(featureClassName);
            }
        }

        /// <summary>
        /// The raster check runs first, and the feature class check runs only when it returns
        /// false.
        /// </summary>
        public static bool DatasetExists(string gdbPath, string datasetName)
        {
            return RasterDatasetExists(gdbPath, datasetName) || FeatureClassExists(gdbPath, datasetName);
        }

        public static bool RasterDatasetExists(string gdbPath, string datasetName)
        {
            // Any exception while opening counts as absent.
            try
            {
                using (var connection = new RasterConnection(gdbPath, datasetName))
                {
                    return (connection.rasterDataset != null);
                }
            }
            catch (Exception)
            {
                return false;
            }
            
        }

        public static bool FeatureClassExists(string gdbPath, string datasetName)
        {
            try
            {
                using (var connection = new TableConnection(gdbPath, datasetName))
                {
                    return connection.Ok();
                }
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Delete a feature class from the file geodatabase.
        /// </summary>
        /// <param name="gdbPath">Path to the file geodatabase.</param>
        /// <param name="featureClassName">Name of the feature class to delete.</param>
        /// <returns>True if the feature class was deleted successfully, false otherwise.</returns>
        public static bool DeleteFeatureClass(string gdbPath, string featureClassName)
        {
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
            {
                // Exceptions from opening the database or dataset propagate. Only an
                // InvalidOperationException from Build is turned into false.
                using (var fc = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                {
                    var schemaBuilder = new SchemaBuilder(geodatabase);
                    var desc = new FeatureClassDescription(fc.GetDefinition());
                    schemaBuilder.Delete(desc);
                    try
                    {
                        var ok = schemaBuilder.Build();
                        return ok;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                    
                }
            }
        }

        public static (bool, string) CreateSeismicInterpretationFeatureClass(
            string fileGdbPath,
            string featureClassName,
            SpatialReference spatialReference,
            GeometryType geometryType = GeometryType.Polyline)
        {
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fileGdbPath))))
            {
                var schemaBuilder = new SchemaBuilder(geodatabase);
                var fields = new SeismicInterpretationFeatureClassFields();
                // The field set and shape description come from
                // SeismicInterpretationFeatureClassFields; the geometry type defaults to polyline.
                var desc = new FeatureClassDescription(featureClassName, fields.Fields, fields.GetShapeDescription(spatialReference, geometryType));
                schemaBuilder.Create(desc);
                try
                {
                    var ok = schemaBuilder.Build();
                    // The message is empty on success.
                    return (ok, ok ? "" : "Schema builder reported failure.");
                }
                catch (InvalidOperationException ex)
                {
                    return (false, "Cannot create feature class while an edit session is active. Please stop editing and try again.\n\nDetails: " + ex.Message);
                }
            }

        }

        public static (bool, string) CreateWellFeatureClass(
            string fileGdbPath,
            string featureClassName,
            SpatialReference spatialReference)
        {
            try
            {
                using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fileGdbPath))))
                {
                    var schemaBuilder = new SchemaBuilder(geodatabase);

                    var wellsClassName = featureClassName;
                    // For a name such as Wells, this creates Wells and Wells_Logs, linked by a
                    // relationship class named Wells_Wells_Logs.
                    var logsClassName = featureClassName + "_Logs";
                    var relationshipClassName = wellsClassName + "_" + logsClassName;
                    var wellFields = new WellHeaderFeatureClassFields();
                    var wellsDesc = new FeatureClassDescription(wellsClassName, wellFields.Fields, wellFields.GetShapeDescription(spatialReference));

                    var logFields = new WellLogFeatureClassFields();
                    var logsDesc = new FeatureClassDescription(logsClassName, logFields.Fields, logFields.GetShapeDescription(spatialReference));

                    schemaBuilder.Create(wellsDesc);
                    schemaBuilder.Create(logsDesc);
                    // One well to many logs, matched on WellId in both classes. The composite type
                    // ties each log's lifetime to its well.
                    var relDesc = new RelationshipClassDescription(relationshipClassName, (TableDescription)wellsDesc, (TableDescription)logsDesc, RelationshipCardinality.OneToMany, "WellId", "WellId")
                    {
                        RelationshipType = RelationshipType.Composite
                    };
                    schemaBuilder.Create(relDesc);
                    // All three items are built in one Build call. Both class descriptions are
                    // queued before the relationship that refers to them.
                    var ok = schemaBuilder.Build();

                    return (ok, "");
                }
            }
            catch (InvalidOperationException ex)
            {
                return (false, "Cannot create feature class while an edit session is active. Please stop editing and try again.\n\nDetails: " + ex.Message);
            }
            catch (Exception ex)
            {
                string errorMessage = $"Failed to create well feature class. {ex.Message}";
                return (false, errorMessage);
            }
        }

        public static bool DeleteWellFeatureClasses(string gdbPath, string featureClassName)
        {
            var wellsClassName = featureClassName;
            var logsClassName = featureClassName + "_Logs";
            // Names are derived exactly as in CreateWellFeatureClass, so the two methods must stay
            // in step.
            var relationshipClassName = wellsClassName + "_" + logsClassName;
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
            {
                // All three datasets must open. An exception from opening propagates before
                // anything is queued for deletion.
                using (var fc = geodatabase.OpenDataset<FeatureClass>(wellsClassName))
                {
                    using (var fc2 = geodatabase.OpenDataset<FeatureClass>(logsClassName))
                    {
                        using (var rel = geodatabase.OpenDataset<RelationshipClass>(relationshipClassName))
                        {
                            var schemaBuilder = new SchemaBuilder(geodatabase);
                            var wellsDesc = new FeatureClassDescription(fc.GetDefinition());
                            var logsDesc = new FeatureClassDescription(fc2.GetDefinition());
                            var relDesc = new RelationshipClassDescription(rel.GetDefinition());
                            // The relationship is queued for deletion before the two classes it
                            // links.
                            schemaBuilder.Delete(relDesc);
                            schemaBuilder.Delete(wellsDesc);
                            schemaBuilder.Delete(logsDesc);
                            try {
                                var ok = schemaBuilder.Build();
                                return ok;
                            }
                            catch (InvalidOperationException)
                            {
                                return false;
                            }

                        }
                    }
                }
            }
        }

        public static bool CreateSeismicFeatureClass(string fileGdbPath, string fcName, SeismicFeatureClassDomain domain, SpatialReference spatialReference)
        {
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fileGdbPath))))
            {
                FeatureClassDescription featureClassDescription = null;
                // Only the 2D line and 3D cube domains produce a description. Any other value
                // leaves it null, and the method returns false without touching the schema.
                switch (domain)
                {
                    case SeismicFeatureClassDomain.Seismic2DLine:
                        {
                            var _fields = new SeismicLineFeatureClassFields();
                            var shapeDescription = _fields.GetShapeDescription(spatialReference);
                            featureClassDescription = new FeatureClassDescription(fcName, _fields.Fields, shapeDescription);
                            break;
                        }
                    case SeismicFeatureClassDomain.Seismic3DCube:
                        {
                            var _fields = new SeismicCubeFeatureClassFields();
                            var shapeDescription = _fields.GetShapeDescription(spatialReference);
                            featureClassDescription = new FeatureClassDescription(fcName, _fields.Fields, shapeDescription);
                            break;
                        }
                }

                if (featureClassDescription != null)
                {
                    var schemaBuilder = new SchemaBuilder(geodatabase);
                    schemaBuilder.Create(featureClassDescription);
                    try
                    {
                        var ok = schemaBuilder.Build();
                        return ok;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                }
                return false;

            }
        }
        /// <summary>
        /// Any exception from reading the definition becomes null, which the type checks below
        /// treat as not matching.
        /// </summary>
        public static FeatureClassDefinition SafeGetDefinition(FeatureClass featureClass)
        {

            try
            {
                return featureClass.GetDefinition();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsScreenShotFeatureClass(FeatureClass featureClass)
        {
            var features = new string[] { "SeismicId", "FocusLayer" };
            var featureDefinition  = SafeGetDefinition(featureClass);
            if (featureDefinition == null)
            {
                return false;
            }
            // Every listed field must be found; a single missing field gives false.
            return features.All(id =>
            {
                return !(featureDefinition.FindField(id) == -1);
            });
        }

        public static bool IsSeismicInterpretationFeatureClass(FeatureClass featureClass)
        {
            // Same test as above, with the interpretation marker fields.
            var features = new string[] { "SeismicId", "InterpretationType" };

            var featureDefinition = SafeGetDefinition(featureClass);
            if (featureDefinition == null)
            {
                return false;
            }
            return features.All(id =>
            {
                return !(featureDefinition.FindField(id) == -1);
            });
        }


        public static bool IsSeismicFeatureClass(FeatureClass featureClass)
        {
            // All five fields must be present for the class to count as a seismic feature class.
            var fields = new string[] { "SchemaVersion", "SEGYFile", "URL", "SeismicZDomain", "SeismicZUnit" };

            var featureDefinition = SafeGetDefinition(featureClass);
            if (featureDefinition == null)
            {
                return false;
            }

            return fields.All(id =>
            {
                return !(featureDefinition.FindField(id) == -1);
            });
        }


        /// <summary>
        /// Copies the feature class schema, and optionally its features, to a feature class in another file geodatabase.
        /// </summary>
        /// <param name="input">Source feature class input.</param>
        /// <param name="outputGdbPath">Target project geodatabase path.</param>
        /// <param name="outputFcName">Name for the output feature class.</param>
        public static (bool, string) CopyFeatureClassAsync(ProInputItem input, string outputGdbPath, string outputFcName, bool copyContent = true)
        {
            // Runs synchronously. It creates the target class from the source definition, builds
            // it, and copies every source row when copyContent is set. Schema failures return
            // false with a message; errors during the row copy propagate.
            using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(outputGdbPath))))
            {
                // Open source
                using (var conn = ProInputItemLoader.instance.getFeatureClassConnection(input))
                {
                    FeatureClass sourceFc = conn.featureClass;
                    // The target keeps the source's fields and shape settings under the new name,
                    // and its alias is set to the same name.
                    FeatureClassDefinition sourceDef = sourceFc.GetDefinition();

                    // Build DDL description
                    var desc = new FeatureClassDescription(outputFcName, sourceDef)
                    {
                        AliasName = outputFcName
                    };
                    var schemaBuilder = new SchemaBuilder(geodatabase);
                    schemaBuilder.Create(desc);
                    bool createOk;
                    try
                    {
                        createOk = schemaBuilder.Build();
                    }
                    catch (InvalidOperationException)
                    {
                        return (false, "Cannot create feature class while an edit session is active. Please stop editing and try again.");
                    }
                    if (!createOk)
                    {
                        return (createOk, "Failed to create feature class schema.");
                    }

                    if (copyContent)
                    {
                        // Get field descriptions to copy attributes (excluding system fields)
                        var userFields = sourceDef.GetFields()
                            .Where(f => !IsSystemField(f.FieldType, f.Name) && f.FieldType != FieldType.Geometry)
                            .ToList();


                        // Copied fields exclude system fields and the geometry field: the target
                        // assigns its own ids and shape measures, and the shape is copied
                        // separately.
                        using (var targetFc = geodatabase.OpenDataset<FeatureClass>(outputFcName))
                        {
                            // A null filter reads all rows. The non-recycling cursor gives each
                            // row its own object.
                            using (var cursor = sourceFc.Search(null, false))
                            {
                                while (cursor.MoveNext())
                                {
                                    using (var sf = (Feature)cursor.Current)
                                    {
                                        // Create a new feature buffer in target
                                        using (var acFeature = targetFc.CreateRowBuffer())
                                        {

                                            // Copy user fields
                                            foreach (var uf in userFields)
                                            {
                                                // Values are copied by field name. Each user field
                                                // exists in the target under the same name because
                                                // the schema came from the source definition.
                                                acFeature[uf.Name] = sf[uf.Name];
                                            }

                                            // Copy geometry
                                            acFeature["SHAPE"] = sf.GetShape();

                                            // The shape was written to a field named SHAPE, which
                                            // must be the target's shape field name.
                                            targetFc.CreateRow(acFeature);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                // Reached only when the schema built and every row copy returned without throwing.
                return (true, "");
            }
        }

        /// <summary>
        /// True for id types (OID and GlobalID), and for Shape, Shape_Area and Shape_Length by
        /// name, ignoring case. For example, shape_length counts as a system field and
        /// Shape__Length does not.
        /// </summary>
        public static bool IsSystemField(FieldType fieldType, string name)
        {
            if (fieldType == FieldType.OID || fieldType == FieldType.GlobalID)
            {
                return true;
            }
            if (name.Equals("Shape", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Shape_Area", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Shape_Length", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public static void DeleteFeature(ProInputItem featureClassItem, long objectId)
        {
            using (var conn = ProInputItemLoader.instance.getFeatureClassConnection(featureClassItem))
            {
                var queryFilter = new QueryFilter
                {
                    ObjectIDs = new List<long> { objectId }
                };
                // Deletes the row whose object id matches; an id with no row deletes nothing.
                conn.featureClass.DeleteRows(queryFilter);

            }

        }

        /// <summary>
        /// Get the values of a specific field for all features in a feature class, optionally filtered by selected object IDs.
        /// </summary>
        /// <param name="input">Feature class input.</param>
        /// <param name="fieldName">Field name to retrieve values for.</param>
        /// <param name="selectedObjectIds">Optional list of object IDs to filter features; if null or empty, all features are returned.</param>
        /// <returns>List of tuples containing ObjectID and field value.</returns>
        public static List<Tuple<long, object>> GetFieldValues(ProInputItem input, string fieldName, IReadOnlyList<long> selectedObjectIds = null)
        {
            var results = new List<Tuple<long, object>>();
            using (var conn = ProInputItemLoader.instance.getFeatureClassConnection(input))
            {
                using (var fc = conn.featureClass)
                {
                    QueryFilter queryFilter;
                    // A null or empty id list selects every row through the 1=1 clause; otherwise
                    // only the listed ids are selected.
                    if (selectedObjectIds == null || selectedObjectIds.Count <= 0)
                    {
                        queryFilter = new QueryFilter { WhereClause = "1=1" };
                    }
                    else
                    {
                        queryFilter = new QueryFilter { ObjectIDs = selectedObjectIds };
                    }
                    using (var rowCursor = fc.Search(queryFilter, false))
                    {
                        while (rowCursor.MoveNext())
                        {
                            using (var feature = (Feature)rowCursor.Current)
                            {
                                long objectId = feature.GetObjectID();
                                // The field must exist on the class for the by-name read to
                                // succeed.
                                object fieldValue = feature[fieldName];
                                results.Add(new Tuple<long, object>(objectId, fieldValue));
                            }
                        }
                        return results;
                    }
                }
            }
        }

        public static bool FieldExists(FeatureClass featureClass, string fieldName)
        {
            return featureClass.GetDefinition().FindField(fieldName) != -1;
        }

        /// <summary>
        /// Query all features in a feature class and return the specified field's value for each feature.
        /// </summary>
        /// <param name="featureClass">Feature class to query.</param>
        /// <param name="fieldName">Field to retrieve values for.</param>
        /// <returns>List of (ObjectID, value) pairs.</returns>
        public static List<Tuple<long, object>> GetFieldValues(FeatureClass featureClass, string fieldName)
        {
            var results = new List<Tuple<long, object>>();
            QueryFilter queryFilter = new QueryFilter { WhereClause = "1=1" };
            using (var rowCursor = featureClass.Search(queryFilter, false))
            {
                // When the field is missing, the cursor is opened but not read, and the list comes
                // back empty.
                if (FieldExists(featureClass, fieldName))
                {
                    while (rowCursor.MoveNext())
                    {
                        using (var feature = (Feature)rowCursor.Current)
                        {
                            long objectId = feature.GetObjectID();
                            object fieldValue = feature[fieldName];
                            results.Add(new Tuple<long, object>(objectId, fieldValue));
                        }
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Returns null when no row has the id; otherwise returns the id paired with the field's
        /// value.
        /// </summary>
        public static Tuple<long, object> GetFieldValue(FeatureClass featureClass, long objectId, string fieldName)
        {
            var queryFilter = new QueryFilter
            {
                ObjectIDs = new List<long> { objectId }
            };
            using (var rowCursor = featureClass.Search(queryFilter, false))
            {
                rowCursor.MoveNext();
                if (rowCursor.Current == null)
                {
                    return null;
                }
                var feature = (Feature)rowCursor.Current;
                try
                {
                    var fieldValue = feature[fieldName];
                    return new Tuple<long, object>(objectId, fieldValue);
                }
                finally
                {
                    // The row is disposed even when reading the field throws.
                    feature?.Dispose();
                }
            }

        }

        /// <summary>
        /// Rebuilds a shape without Z for a class that cannot store it. Points, polylines, polygons
        /// and multipoints are rebuilt from their X and Y; any other type is returned unchanged.
        /// </summary>
        private static Geometry FlattenZ(Geometry geometry)
        {
            switch (geometry.GeometryType)
            {
                case GeometryType.Point:
                    {
                        var p = (MapPoint)geometry;
                        return MapPointBuilderEx.CreateMapPoint(p.X, p.Y, p.SpatialReference);
                    }

                case GeometryType.Polyline:
                    {
                        var polyline = (Polyline)geometry;
                        var builder = new PolylineBuilderEx(polyline.SpatialReference);
                        builder.HasZ = false;

                        foreach (var part in polyline.Parts)
                        {
                            // The first segment of each part starts a new path and later ones
                            // extend it, so parts stay separate.
                            bool first = true;
                            foreach (var seg in part)
                            {
                                // Only straight segments are copied; curved segments in a part are
                                // skipped.
                                if (seg is LineSegment line)
                                {
                                    var flatSeg = LineBuilderEx.CreateLineSegment(
                                        MapPointBuilderEx.CreateMapPoint(line.StartPoint.X, line.StartPoint.Y, polyline.SpatialReference),
                                        MapPointBuilderEx.CreateMapPoint(line.EndPoint.X, line.EndPoint.Y, polyline.SpatialReference)
                                    );
                                    builder.AddSegment(flatSeg, first);
                                    first = false;
                                }

                            }
                        }

                        return builder.ToGeometry();
                    }

                case GeometryType.Polygon:
                    {
                        var polygon = (Polygon)geometry;
                        var builder = new PolygonBuilderEx(polygon.SpatialReference);
                        builder.HasZ = false;

                        foreach (var part in polygon.Parts)
                        {
                            var pts = new List<Coordinate2D>();
                            foreach (var seg in part)
                            {
                                // Each ring keeps the start point of every straight segment. The
                                // builder closes the ring, so the last segment's end point is not
                                // needed.
                                if (seg is LineSegment line)
                                {
                                    pts.Add(new Coordinate2D(line.StartPoint.X, line.StartPoint.Y));
                                }
                            }
                            // A part with no straight segments adds no ring.
                            if (pts.Count > 0)
                            {
                                builder.AddPart(pts);
                            }

                        }

                        return builder.ToGeometry();
                    }

                case GeometryType.Multipoint:
                    {
                        var multipoint = (Multipoint)geometry;
                        var builder = new MultipointBuilderEx((SpatialReference)null);
                        builder.HasZ = false;

                        foreach (var p in multipoint.Points)
                        {
                            builder.AddPoint(MapPointBuilderEx.CreateMapPoint(p.X, p.Y, multipoint.SpatialReference));
                        }

                        return builder.ToGeometry();
                    }

                default:
                    return geometry;
            }
        }



        /// <summary>
        /// Fills a row buffer from the field dictionary and flattens Z when the class has none. It
        /// then creates the feature inside one ApplyEdits call, so the row, shape and attachment
        /// are written together, and returns the new object id.
        /// </summary>
        public static long? FeatureClassAddFeature(
            Geodatabase geodatabase,
            FeatureClass fc, Geometry geometry,
            Dictionary<string, object> fields,
            Attachment attachment)
        {
            RowBuffer row = fc.CreateRowBuffer();

            if (fields != null)
            {
                // Keys that are not fields of the class get -1 from FindField and are ignored.
                foreach (var kv in fields)
                {
                    // Try to find the field index
                    int fieldIndex = row.FindField(kv.Key);

                    // If valid index, set the value
                    if (fieldIndex != -1)
                    {
                        row[fieldIndex] = kv.Value;
                    }
                }
            }

            // If geometry has Z but the feature class does not, flatten it
            if (geometry != null && geometry.HasZ && !new FeatureClassDescription(fc.GetDefinition()).ShapeDescription.HasZ)
            {
                // The class's Z setting is read from a description built on its definition. When
                // the class has no Z, the shape is rebuilt flat before the edit.
                geometry = FlattenZ(geometry);
            }

            // -1 is only a starting value; the new id is set inside the edit block.
            long oid = -1;

            // The edit runs before ApplyEdits returns, so oid holds the new id when it is
            // returned.
            geodatabase.ApplyEdits(() =>
            {
                Feature feature = fc.CreateRow(row); 

                if (geometry != null)
                {
                    feature.SetShape(geometry);
                }

                if (attachment != null)
                {
                    feature.AddAttachment(attachment);
                }
                oid = feature.GetObjectID();
                feature.Store();
            });
            return oid;
        }

		/// <summary>
		/// Creates a feature class through the CreateFeatureclass geoprocessing tool rather than
		/// SchemaBuilder. Arguments are positional: output path, name, geometry type, an empty
		/// template, the M and Z flags, and last the spatial reference.
		/// </summary>
		public async static System.Threading.Tasks.Task<ArcGIS.Desktop.Core.Geoprocessing.IGPResult> CreateFeatureClass(string gdb_path, string featureclassName, EnumFeatureClassType featureclassType, bool HasM, bool HasZ, SpatialReference sref)
        {
			

			// The tool takes the strings ENABLED or DISABLED for the Z and M settings.
			string zStatus = "DISABLED";
			if (HasZ) zStatus = "ENABLED";

			string mStatus = "DISABLED";
			if (HasM) mStatus = "ENABLED";

			// The enum name is passed as the tool's geometry type keyword, so the enum names must
			// match the tool's keywords.
			var arguments = new List<object>
				{
					gdb_path, // out_path
					featureclassName, // out_name
					featureclassType.ToString(), // geometry_type
					"", // template
					mStatus, // has_m
					zStatus, // has_z
				};


			// The spatial reference is appended on the Pro worker thread through QueuedTask, which
			// makes it the seventh positional argument.
			await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() => {
				arguments.Add(sref);

			});

			var result = await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("CreateFeatureclass_management", ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(arguments.ToArray()));

			return result;
		}

    }
}
