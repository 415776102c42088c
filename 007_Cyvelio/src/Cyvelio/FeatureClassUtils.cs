/*
 * Wraps ArcGIS Pro data access so tables, feature classes and layers can be read, queried and
 * edited with JSON in and out. Schema helpers read the object id field, shape type, fields,
 * spatial reference and path, and use the origin table when a table is joined. A query starts at
 * QueryFromFeatureLayer, which merges the layer's definition query into the where clause, or
 * directly at FeatureClassDoQuery. That method either collects object ids or calls
 * FeatureClassDoQueryFeatures for attributes and Esri JSON geometry. Edits go through
 * EditOperation after jsonDictionaryToTypedDictionary turns JSON attributes into typed values.
 * Most Task-returning methods run inside QueuedTask.Run, and nested tasks are awaited
 * synchronously with Result or Wait.
 */
using ArcGIS.Core.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Editing;


namespace Cyvelio
{
	/// <summary>
	/// Static helpers only; the class holds no state, so every call is independent apart from the
	/// GIS objects passed in.
	/// </summary>
	public class FeatureClassUtils
    {
		/// <summary>
		/// Feeds objectIdFieldName in query and info results and the SubFields of the id-only
		/// query, so the name must match the column the cursor returns.
		/// </summary>
		public static string getFeatureClassObjectIdField(Table fclass)
		{
			TableDefinition definition;

			// On a joined table the object id comes from the origin table's definition.
			if (fclass.IsJoinedTable())
			{
				Join join = fclass.GetJoin();
				Table publicTable = join.GetOriginTable();
				definition = publicTable.GetDefinition();

			}
			else
			{
				definition = fclass.GetDefinition();
			}

			String objectIdField = definition.GetObjectIDField();

			
			return objectIdField;
		}

		/// <summary>
		/// On a joined table the origin table is cast to FeatureClass, so an origin that is a plain
		/// table throws InvalidCastException here.
		/// </summary>
		public static GeometryType getFeatureClassShapeType(ArcGIS.Core.Data.FeatureClass fclass)
		{
			FeatureClassDefinition definition;

			if (fclass.IsJoinedTable())
			{
				Join join = fclass.GetJoin();
				Table publicTable = join.GetOriginTable();
				definition = ((FeatureClass)publicTable).GetDefinition();

			}
			else
			{
				definition = fclass.GetDefinition();
			}

			return definition.GetShapeType();
		}

		/// <summary>
		/// For a joined table, origin fields come first and destination fields follow, and a name
		/// found in both tables appears twice. Callers turn this list into field descriptions and
		/// use it to filter output attributes.
		/// </summary>
		public static IReadOnlyList<Field> getFeatureClassFields(Table fclass)
		{
			if (fclass.IsJoinedTable())
			{

				Join join = fclass.GetJoin();
				Table publicTable = join.GetOriginTable();
				Table otherTable = join.GetDestinationTable();
				TableDefinition publicDefinition = publicTable.GetDefinition();
				TableDefinition otherDefinition = otherTable.GetDefinition();

				IReadOnlyList<Field> publicFields = publicDefinition.GetFields();
				IReadOnlyList<Field> otherFields = otherDefinition.GetFields();
		
				return publicFields.Concat(otherFields).ToList().AsReadOnly();
			}
			return fclass.GetDefinition().GetFields();
		}

		/// <summary>
		/// A plain table has no spatial reference, so null is returned; the query result then
		/// carries null, and callers that call ToJson on it must pass a FeatureClass.
		/// </summary>
		public static SpatialReference getFeatureClassSpatialReference(Table fclass)
		{
			if (!(fclass is FeatureClass))
            {
				return null;
            }
			FeatureClassDefinition definition;

			if (fclass.IsJoinedTable())
			{
				Join join = fclass.GetJoin();
				Table publicTable = join.GetOriginTable();
				definition = (FeatureClassDefinition)publicTable.GetDefinition();

			}
			else
			{
				definition = (FeatureClassDefinition)fclass.GetDefinition();
			}

			return definition.GetSpatialReference();
		}
		/// <summary>
		/// Returns the absolute URI of the origin table when the table is joined, so a joined layer
		/// reports its base data source.
		/// </summary>
		public static string getFeatureClassPath(Table fclass)
		{
			if (fclass.IsJoinedTable())
			{
				Join join = fclass.GetJoin();
				fclass = join.GetOriginTable();

			}
			return fclass.GetPath().AbsoluteUri;
		}

		/// <summary>
		/// Opening datasets has to happen on the QueuedTask thread. The workspace and dataset name
		/// come from FeaturePath, and the workspace is opened as a Geodatabase.
		/// </summary>
		public static Task<FeatureClass> OpenShapefile(string path)
		{
		
			return QueuedTask.Run(() =>
			{
				FeaturePath fcPath = new FeaturePath(path);

				Geodatabase gdb_path = fcPath.GetWorkspace().OpenDataset<Geodatabase>();

				FeatureClass fclass = gdb_path.OpenDataset<FeatureClass>(fcPath.GetFeatureDataset());

				return fclass;
			});
			

		}

		/// <summary>
		/// Calls the CreateFeatureclass_management geoprocessing tool with positional arguments in
		/// this order: out_path, out_name, geometry_type, template, has_m, has_z and spatial
		/// reference. The booleans become "ENABLED" or "DISABLED"; for example HasM false and HasZ
		/// true gives "DISABLED", "ENABLED".
		/// </summary>
		public async static Task<IGPResult> CreateFeatureClass(string gdb_path, string featureclassName, EnumFeatureClassType featureclassType, bool HasM, bool HasZ, SpatialReference sref)
        {
			

			string zStatus = "DISABLED";
			if (HasZ) zStatus = "ENABLED";

			string mStatus = "DISABLED";
			if (HasM) mStatus = "ENABLED";

			// The empty template string means no template feature class; has_m comes before has_z,
			// so swapping these two lines would swap the settings.
			var arguments = new List<object>
				{
					gdb_path, // out_path
					featureclassName, // out_name
					featureclassType.ToString(), // geometry_type
					"", // template
					mStatus, // has_m
					zStatus, // has_z
				};


			// The spatial reference is appended as the seventh positional value; this happens on
			// the QueuedTask thread before MakeValueArray builds the tool parameters.
			await QueuedTask.Run(() => {
				arguments.Add(sref);

			});

			// The IGPResult is returned without inspection, so the caller must check it for tool
			// errors.
			var result = await Geoprocessing.ExecuteToolAsync("CreateFeatureclass_management", Geoprocessing.MakeValueArray(arguments.ToArray()));

			return result;
		}

		/// <summary>
		/// Reads only the object id column via SubFields. A null where clause and null id list
		/// place no limit, and both are combined when given.
		/// </summary>
		private static Task<List<long>> FeatureClassQueryIdsOnly(Table featureClass, string @where = null, List<long> objectIds = null)
		{
			return QueuedTask.Run(() =>
			{

				string objectIdFieldName = getFeatureClassObjectIdField(featureClass);
				List<long> result = new List<long>();
				QueryFilter queryFilter = new QueryFilter
				{
					WhereClause = where,
					SubFields = objectIdFieldName,
					ObjectIDs = objectIds,

				};
				// The recycling cursor reuses its row object, so each id is copied into the list
				// before MoveNext advances.
				using (RowCursor rowCursor = featureClass.Search(queryFilter, true))
				{
					int index = rowCursor.FindField(objectIdFieldName);
					while (rowCursor.MoveNext())
					{
						using (var row = rowCursor.Current)
						{
							// Convert.ToInt64 accepts both 32-bit and 64-bit boxed id values.
							long val = Convert.ToInt64(row[index]);
							result.Add(val);
						}
					}
				}

				return result;

			});
		}

		/// <summary>
		/// Maps Esri REST spatialRel strings by exact, case-sensitive comparison; any other string,
		/// null included, yields SpatialRelationship.Unknown.
		/// </summary>
		public static SpatialRelationship stringToSpatialRelationship(string str)
        {
			
			if (str== "esriSpatialRelIntersects")
            {
				return SpatialRelationship.Intersects;
            }else if (str == "esriSpatialRelCrosses")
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
				return SpatialRelationship.Unknown;
			}
		}

		/// <summary>
		/// Builds the geometry with the builder matching the Esri REST geometry type name; names
		/// are case-sensitive, and any other value throws with the list of accepted names.
		/// </summary>
		public static Geometry jsonToGeometry(string geometryType, string geometryJson)
		{
			
			if (geometryType == "esriGeometryPolyline")
			{
				return PolylineBuilder.FromJson(geometryJson);
			}else if (geometryType == "esriGeometryPolygon")
			{
				return PolygonBuilder.FromJson(geometryJson);
			}else if (geometryType== "esriGeometryMultipoint")
            {
				return MultipointBuilder.FromJson(geometryJson);
			}
			else if (geometryType == "esriGeometryEnvelope")
			{
				return EnvelopeBuilder.FromJson(geometryJson);
			}
			else if (geometryType == "esriGeometryPoint")
			{
				return MapPointBuilder.FromJson(geometryJson);
			}
			else
			{
				throw new Exception("Unknown geometry type: " + geometryType+" should be : esriGeometryPoint | esriGeometryMultipoint | esriGeometryPolyline | esriGeometryPolygon | esriGeometryEnvelope");
			}
		}


		/// <summary>
		/// Internal result of a feature query: one attribute and geometry pair per row, the union
		/// of all row extents and the spatial reference the geometries are in.
		/// </summary>
		public struct QueryFeaturesResult
        {
			public List<FeaturePair > features;
			public ArcGIS.Core.Geometry.Envelope extent;
			public SpatialReference spatialReference;
        }

		/// <summary>
		/// Runs a filtered search and turns each row into a FeaturePair. The where clause, id list,
		/// spatial filter, output spatial reference and generalization are all optional, and each
		/// one is applied only when given.
		/// </summary>
		private static Task<QueryFeaturesResult> FeatureClassDoQueryFeatures(
			Table featureClass, string @where = null, List<string> outFields = null, bool returnGeometry = false, 
			string outSR = null, 
			List<long> objectIds = null, 
			ArcGIS.Core.Geometry.Geometry filterGeometry = null,
			SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Unknown,
			double geometryFilterDistance=0,
			double maxAllowableOffset = 0
			)
		{

			
			return QueuedTask.Run(() =>
			{
				// A first entry of "*" means all fields; clearing outFields sends the rest of the
				// method down its all-fields path.
				if (outFields?.Count() > 0 && outFields.First() == "*")
				{
					outFields = null;
				}

				IReadOnlyList<Field> fcFields = getFeatureClassFields(featureClass);
				List<SimpleFieldDescription> simpleFields = fcFields.Select(f => SimpleFieldDescriptionHelper.FromField(f)).ToList();

				string shapeFieldName = null;
				if (featureClass is FeatureClass)
				{
					// The first geometry-typed field is taken as the shape field; Find returns
					// null when there is none, so a FeatureClass must have a geometry field here.
					shapeFieldName = fcFields.ToList().Find(field => field.FieldType == FieldType.Geometry).Name;
				}
				string subFields = "";
				
				if (outFields != null && outFields?.Count() > 0)
				{
					if (shapeFieldName != null)
					{
						// The shape field is appended so the cursor returns shapes for extent and
						// geometry output; this adds to the list object the caller passed in.
						outFields.Add(shapeFieldName);
					}
					// Names are trimmed after the shape field is added; for example [" NAME", "POP
					// "] with shape field Shape becomes "NAME,POP,Shape".
					outFields = outFields.Select(f => f.Trim()).ToList();
					subFields = String.Join(",", outFields);
				}

				QueryFilter queryFilter;
				if (filterGeometry != null)
				{
					// A positive distance replaces the filter with its buffer, so a point with
					// distance 100 filters by a 100-unit disc; zero or a negative distance keeps
					// the geometry as given.
					if (geometryFilterDistance > 0)
                    {
						filterGeometry = GeometryEngine.Instance.Buffer( filterGeometry, geometryFilterDistance);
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

				// outSR is parsed as a JSON spatial reference and set on the filter so the cursor
				// returns projected shapes; the result then reports this reference.
				if (outSR != null)
				{
					SpatialReference outSpatialReference = SpatialReferenceBuilder.FromJson(outSR);
					queryFilter.OutputSpatialReference = outSpatialReference;
				}

				
				// Recycling cursor: each row's values and shape are read inside the loop body
				// before the next MoveNext.
				using (RowCursor rowCursor = featureClass.Search(queryFilter, true))
				{
					// Collect the attributes
					List<FeaturePair> features = new List<FeaturePair>();


					IReadOnlyList<Field> outputFields = fcFields;  // if outfields case does not matter. Case matters if using a datastore.

					
					if (outFields != null && outFields?.Count() > 0)
					{
						
						// Matching uses List.Contains, so a requested "name" drops a field called
						// "NAME".
						outputFields = outputFields.Where(f => outFields.Contains(f.Name)).ToList();
					}
					ArcGIS.Core.Geometry.Envelope extent = null;
					while (rowCursor.MoveNext())
					{

						using (var row = rowCursor.Current)
						{
							Feature feature = row as Feature;
							Geometry geometry = null;
							if (feature != null)
							{

								geometry = feature.GetShape();

								// Compute the extent
								if (geometry != null)
								{
									// The extent grows by union over each shape; shapes spanning x
									// 0..5 and 3..10 give x 0..10. It is taken before
									// generalization.
									if (extent == null)
                                    {
                                        extent = geometry.Extent;
                                    }
                                    else
                                    {
                                        extent = extent.Union(geometry.Extent);
                                    }

									// generalize the output geometry based on the value of maxAllowableOffset
									// this is only done for polygons or polylines
									if (geometry.GeometryType == GeometryType.Polygon || geometry.GeometryType == GeometryType.Polyline)
                                    {
										// Generalization runs only for polylines and polygons with
										// a nonzero offset; Z-aware shapes use the 3D variant so Z
										// values are kept.
										if (maxAllowableOffset != 0)
                                        {
											if (geometry.HasZ)
                                            {
												geometry = GeometryEngine.Instance.Generalize3D(geometry, maxAllowableOffset);
                                            }else
                                            {
												geometry = GeometryEngine.Instance.Generalize(geometry, maxAllowableOffset, false, false);
											}
                                        }
									}
								}


							}

							FeaturePair featurePair = new FeaturePair();
							Dictionary<string, object> attributes = new Dictionary<string, object>();
							foreach (Field field in outputFields)
							{
								string fieldName = field.Name;
								// Geometry fields never become attributes; shapes are returned
								// separately below.
								if (field.FieldType != FieldType.Geometry)
								{

									// The double underscore is reduced to one before lookup and in
									// the attribute key, so "Shape__Length" is read and reported
									// as "Shape_Length".
									if (fieldName.ToLower() == "shape__length" || fieldName.ToLower() == "shape__area")
									{
										fieldName = fieldName.Replace("__", "_");
									}

									int fieldIndex;
									fieldIndex = row.FindField(fieldName);
									// A field the row cannot find still gets a key with a null
									// value, so every output field appears in every feature.
									if (fieldIndex != -1)
									{
										object val = row[fieldIndex];
										if (val != null)
										{
											attributes[fieldName] = val;
										}
										else
										{
											attributes[fieldName] = null;
										}
									}
									else
									{
										attributes[fieldName] = null;
									}
								}

							}
							featurePair.attributes = attributes;
							// Geometry is exported without its spatial reference, which is
							// reported once for the whole result; rows without a shape get no
							// geometry.
							if (returnGeometry)
							{
								if (geometry != null)
								{
									var json = GeometryEngine.Instance.ExportToJson(JsonExportFlags.jsonExportSkipCRS, geometry);


									featurePair.geometry = JsonSerializer.Deserialize<JsonObject>(json);
								}
							}

							features.Add(featurePair);
						}
					}

					// Falls back to the source spatial reference when no outSR was given; a plain
					// table gives null.
					QueryFeaturesResult result = new QueryFeaturesResult
					{
						features = features,
						extent = extent,
						spatialReference = (queryFilter.OutputSpatialReference != null ? queryFilter.OutputSpatialReference : getFeatureClassSpatialReference(featureClass)),
					};

					return result;
				}


			});
		}

		/// <summary>
		/// Builds a QueryResult in one of two modes: ids only, or fields plus features. The inner
		/// tasks are waited on synchronously inside this queued task.
		/// </summary>
		public static Task<QueryResult> FeatureClassDoQuery(Table fclass, string @where = null, List<string> outFields = null, bool returnGeometry = false, string outSR = null, List<long> objectIds = null, bool returnIdsOnly = false,
			ArcGIS.Core.Geometry.Geometry filterGeometry = null,
			SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Unknown,
			double geometryFilterDistance=0,
			double maxAllowableOffset = 0
			)
		{
			
			return QueuedTask.Run(() =>
			{
				QueryResult result = new QueryResult();

				// The object id field name is set in both modes.
				result.objectIdFieldName = getFeatureClassObjectIdField(fclass);
				if (returnIdsOnly)
				{
					// Id mode leaves fields, features, extent and geometry information unset.
					List<long> ids = FeatureClassQueryIdsOnly(fclass, where, objectIds).Result;
					result.objectIds = ids;
				}
				else
				{

					List<SimpleFieldDescription> simpleFields = getFeatureClassFields(fclass).Select(f => SimpleFieldDescriptionHelper.FromField(f)).ToList();
					result.fields = simpleFields;

					FeatureClassUtils.QueryFeaturesResult qr = FeatureClassDoQueryFeatures(fclass, where, outFields, returnGeometry, outSR, objectIds,
						filterGeometry,
						filterGeometrySpatialRelationship,
						geometryFilterDistance,
						maxAllowableOffset
						)
						.Result;
					List<FeaturePair> features = qr.features;

					// The extent is reported only when at least one feature came back and at least
					// one of them had a shape.
					if (features.Count > 0 && qr.extent!=null)
					{
						JsonObject json = JsonSerializer.Deserialize<JsonObject>(qr.extent.ToJson());
						result.extent = json;
					}
					result.features = features;

					// Geometry type and spatial reference are filled only for feature classes;
					// plain tables leave them unset.
					if (fclass is FeatureClass)
					{
						FeatureClass fc = (FeatureClass)fclass;
						result.geometryType = getFeatureClassShapeType(fc).ToString();
						result.spatialReference = JsonSerializer.Deserialize<JsonObject>(qr.spatialReference.ToJson());
					}

				}
				return result;


			});
		}

		/// <summary>
		/// Converts JSON attribute values to CLR values by the field type in the definition: Double
		/// to double, Integer to long, String to the element's text, and Date to a local-time
		/// DateTime. Keys not found in the definition and fields of any other type are left out.
		/// The GetDouble, GetInt64 and GetDateTime calls throw when the JSON value is of another
		/// kind, such as null or a quoted number.
		/// </summary>
		private static Dictionary<string, object> jsonDictionaryToTypedDictionary(FeatureClassDefinition fcDefinition, Dictionary<string, JsonElement> attributes)
		{
			if (attributes == null)
			{
				return null;
			}

			Dictionary<string, object> d = new Dictionary<string, object>();
			foreach (KeyValuePair<string, JsonElement> kv in attributes)
			{
				JsonElement jsonElement = kv.Value;
				int findField = fcDefinition.FindField(kv.Key);
				if (findField >= 0)
				{
					FieldType type = fcDefinition.GetFields()[findField].FieldType;
					if (type == FieldType.Double)
					{
						d[kv.Key] = jsonElement.GetDouble();
					}
					else if (type == FieldType.Integer)
					{
						d[kv.Key] = jsonElement.GetInt64();
					}
					else if (type == FieldType.String)
					{
						// JsonElement.ToString gives the raw text for non-strings, so the number 5
						// is stored as "5".
						d[kv.Key] = jsonElement.ToString();

					}
					else if (type == FieldType.Date)
					{
						DateTime dt = jsonElement.GetDateTime();
						// The parsed time is converted to the machine's local time before it is
						// written.
						DateTime t2 = dt.ToLocalTime();
						d[kv.Key] = t2;

					}
				}
			}

			return d;
		}

		/// <summary>
		/// Adds one feature directly to the class through an EditOperation and returns its object
		/// id. It returns null when the operation fails or does not create exactly one feature.
		/// </summary>
		public static Task<long?> FeatureClassAddFeature(FeatureClass featureClass, Geometry geometry, Dictionary<string, JsonElement> attributes)
		{

			return QueuedTask.Run(() =>
			{

				EditOperation editOperation = new EditOperation
				{
					EditOperationType = EditOperation.EditOperationValues.Unknown,
					Name = "FeatureClassAddFeature"
				};
				editOperation.Create(featureClass, geometry, async (rowBuffer) =>
				{

					Dictionary<string, object> att = jsonDictionaryToTypedDictionary(featureClass.GetDefinition(),attributes);

					// A null attributes dictionary turns att into null, and no attributes are
					// written.
					foreach (KeyValuePair<string, object> kv in att ?? new Dictionary<string, object>())
					{
						// Keys are written only when the row buffer has that field.
						if (rowBuffer.FindField(kv.Key) >= 0)
						{
							rowBuffer[kv.Key] = kv.Value;
						}

					}

				});
				// The create callback runs during Execute, so the attribute conversion happens
				// there and not when Create is called.
				bool succeeded = editOperation.Execute();
				if (succeeded)
				{
					return editOperation.CreatedFeatures.Count == 1 ? editOperation.CreatedFeatures[0] : null;
				}
				else
				{
					return (long?)null;
				}

			});

		}


		/// <summary>
		/// Reads one attribute of one feature through the feature query and throws when the feature
		/// or the attribute is not found; the exception surfaces as a faulted task.
		/// </summary>
		public static Task<object> getFeatureAttribute(Table featureClass, long objectId, string attribute)
		{

			return QueuedTask.Run(() =>
			{


				List<long> objectIds = new List<long>();
				objectIds.Add(objectId);

				List<string> outFields = new List<string>();
				outFields.Add(attribute);

				var query = FeatureClassDoQueryFeatures(featureClass, null, outFields, false, null, objectIds);

				query.Wait();

				FeatureClassUtils.QueryFeaturesResult qfr = query.Result;

				if (qfr.features.Count == 1)
				{
					FeaturePair fp = qfr.features[0];
					// The shape field added for feature classes is not an attribute, so one
					// attribute is expected. A name differing in case filters out to zero
					// attributes, and "*" returns all fields; both throw.
					if (fp.attributes.Count == 1)
					{
						return fp.attributes.First().Value;
					}
					else
					{
						throw new Exception("Attribute was not found: " + attribute);
					}
				}
				else
				{
					// This means the feature was not found
					throw new Exception("Feature was not found");
				}





			});

		}

		/// <summary>
		/// Updates geometry, attributes or both on one feature; a null geometry leaves the shape
		/// unchanged. The method reports IsSucceeded after Execute.
		/// </summary>
		public static Task<bool> FeatureClassModifyFeature(FeatureClass featureClass,
			long objectId, Geometry geometry,
			Dictionary<string, JsonElement> attributes)
		{

			return QueuedTask.Run(() =>
			{
				EditOperation editOperation = new EditOperation
				{

					EditOperationType = EditOperation.EditOperationValues.Unknown,
					Name = "FeatureClassModifyFeature"
				};
				editOperation.Modify(featureClass, objectId, async (rowBuffer => {
					Debug.WriteLine("FeatureClassModifyFeature: " + objectId);
					Debug.WriteLine("FeatureClassModifyFeature geometry:" + geometry);
					

					if (geometry != null)
					{
						rowBuffer.Shape = geometry;
					}

					Dictionary<string, object> att = jsonDictionaryToTypedDictionary(featureClass.GetDefinition(), attributes);

					// No FindField check is needed here, because the conversion keeps only keys
					// the class definition contains.
					foreach (KeyValuePair<string, object> kv in att ?? new Dictionary<string, object>())
					{
						rowBuffer[kv.Key] = kv.Value;

					}
				}));

				editOperation.Execute();

				return editOperation.IsSucceeded;

			});
		}

		/// <summary>
		/// Adds a feature through the layer and returns its object id, or null. The layer selection
		/// is cleared and new features are not selected, so the add leaves the layer with nothing
		/// selected.
		/// </summary>
		public static Task<long?> FeatureLayerAddFeature(FeatureLayer featureLayer, Geometry geometry, Dictionary<string, JsonElement> attributes)
        {
			return QueuedTask.Run(() =>
			{
				ArcGIS.Core.Data.FeatureClass fclass = featureLayer.GetFeatureClass();



				var editOperation = new EditOperation();

				editOperation.Name = String.Format("FeatureLayerAddFeature");
				editOperation.SelectNewFeatures = false;
				featureLayer.ClearSelection();


				editOperation.Create(featureLayer, geometry, async (feat) =>
				{
					Dictionary<string, object> att = jsonDictionaryToTypedDictionary(fclass.GetDefinition(), attributes);
					foreach (KeyValuePair<string, object> kv in att ?? new Dictionary<string, object>())
					{

						int fieldIndex = feat.FindField(kv.Key);
						if (fieldIndex >= 0)
						{
							feat[fieldIndex] = kv.Value;
						}
					}
				});
				// An exception thrown while executing is reported the same way as a failed
				// operation: as null.
				try
				{
					if (editOperation.Execute())
					{
						return editOperation.CreatedFeatures.Count == 1 ? editOperation.CreatedFeatures[0] : null;
					}
					else
					{
						return (long?)null;
					}
				}
				catch (Exception ex)
				{
					return (long?)null;
				}

			});
		}

		/// <summary>
		/// Modifies a feature through the layer, with the same null-geometry and attribute rules as
		/// FeatureClassModifyFeature. Execute's result is returned and exceptions propagate. The
		/// layer selection is also cleared.
		/// </summary>
		public static Task<bool> FeatureLayerModifyFeature(
			FeatureLayer featureLayer, 
			long objectId,
			Geometry geometry, Dictionary<string, JsonElement> attributes)
		{

			return QueuedTask.Run(() =>
			{
				ArcGIS.Core.Data.FeatureClass fclass = featureLayer.GetFeatureClass();



				var editOperation = new EditOperation();
				
				editOperation.Name = String.Format("FeatureLayerModifyFeature");
				editOperation.SelectNewFeatures = false;
				featureLayer.ClearSelection();


				editOperation.Modify(featureLayer, objectId, (feat) =>
				{
					if (geometry != null)
					{
						feat.Shape = geometry;
					}

					Dictionary<string, object> att = jsonDictionaryToTypedDictionary(fclass.GetDefinition(), attributes);
					foreach (KeyValuePair<string, object> kv in att ?? new Dictionary<string, object>())
					{

						int fieldIndex = feat.FindField(kv.Key);
						if (fieldIndex >= 0)
						{
							feat[fieldIndex] = kv.Value;
						}
					}
				});
				return editOperation.Execute();
			});
		}

		/// <summary>
		/// Describes a group layer: name, data service URL, spatial reference when present, and an
		/// id, name and URL entry for each direct child layer, in layer order.
		/// </summary>
		public static Task<GroupLayerInfo> GroupLayerGetInfo(GroupLayer groupLayer)
		{

			return QueuedTask.Run(() =>
			{
				GroupLayerInfo layerInfo = new GroupLayerInfo();

				string mapLayerId = DataServiceInfo.LayerIdFromLayer(groupLayer);

				var definition = groupLayer.GetDefinition();

				layerInfo.name = groupLayer.Name;



				DataServiceInfo dataServiceInfo = GroundModelModule.CreateDataServiceInfo(groupLayer);
				layerInfo.URI = dataServiceInfo.ProUrl;




				SpatialReference sr = groupLayer.GetSpatialReference();

				// A group layer may have no spatial reference, and then the field stays unset.
				if (sr != null)
                {
					layerInfo.spatialReference = JsonSerializer.Deserialize<JsonObject>(sr.ToJson());
				}

				IReadOnlyList < Layer> subLayers = groupLayer.Layers;

				List<ArcGIS.Desktop.Mapping.Layer> sublayersList = subLayers.ToList();

				List<LayerInfoSubLayer> protoConfigSubLayers = new List<LayerInfoSubLayer>();

				foreach (Layer sublayer in sublayersList)
				{
					DataServiceInfo info = GroundModelModule.CreateDataServiceInfo(sublayer);
					String uri = info.ProUrl;
					String id = DataServiceInfo.LayerIdFromLayer(sublayer);
					protoConfigSubLayers.Add(new LayerInfoSubLayer
                    {
						Id = id,
						Name = sublayer.Name,
						Url = uri
                    });
				}

				layerInfo.mapLayerId = mapLayerId;
				// parentLayerId is set only when the parent is itself a group layer; a layer
				// directly under the map leaves it unset.
				var parent = groupLayer.Parent;
                if (parent != null)
                {
					var group = parent as ArcGIS.Desktop.Mapping.GroupLayer;
					if (group != null)
                    {
						string parentLayerId = DataServiceInfo.LayerIdFromLayer(group);
						layerInfo.parentLayerId = parentLayerId;

					}
					

                }
				layerInfo.subLayers = protoConfigSubLayers;
				return layerInfo;


			});
		}

		/// <summary>
		/// Collects extent, URI, id field, id, name, shape type, spatial reference and fields of a
		/// feature class. The spatial reference call returns a value here because the argument is a
		/// FeatureClass.
		/// </summary>
		public static Task<FeatureClassInfo> FeatureClassGetInfo(FeatureClass fclass)
		{

			return QueuedTask.Run(() =>
			{
				Geometry envelope = fclass.GetExtent();

				JsonObject extent = JsonSerializer.Deserialize<JsonObject>(envelope.ToJson(false));

				FeatureClassInfo info = new FeatureClassInfo
				{
					extent = extent,
					URI = getFeatureClassPath(fclass),
					objectIdFieldName = getFeatureClassObjectIdField(fclass),
					id = fclass.GetID(),
					name = fclass.GetName(),
					geometryType = getFeatureClassShapeType(fclass).ToString(),
					spatialReference = JsonSerializer.Deserialize<JsonObject>(getFeatureClassSpatialReference(fclass).ToJson()),
				};

				List<Field> fields = getFeatureClassFields(fclass).ToList();

				List<SimpleFieldDescription> simpleFields = fields.Select(f => SimpleFieldDescriptionHelper.FromField(f)).ToList();

				info.fields = simpleFields;
				return info;
			});
		}


		/// <summary>
		/// Finds the first layer in the flattened list whose URI contains "/" + layer + "."; for
		/// example "Wells" matches a URI containing "/Wells." but not "/MyWells.". It returns null
		/// when no layer matches.
		/// </summary>
		public static Layer FindLayerByName2(Map map, string layer)
        {
			Layer l = map.GetLayersAsFlattenedList().OfType<Layer>().Where(l => l.URI.Contains("/" + layer + ".")).FirstOrDefault();
			if (l == null)
            {
				var l2 = map.GetLayersAsFlattenedList().OfType<Layer>().ToList();
				foreach (var ll in l2)
				{
					string uri = ll.URI;
					string name = ll.Name;
				}
				
			}

            return l;

		}

		/// <summary>
		/// Builds layer info from its feature class, or an empty info with sourceMissing true when
		/// the layer has no data source. The layer's name, display field and layer ids are then set
		/// on either one.
		/// </summary>
		public static Task<FeatureClassInfo> InfoFromFeatureLayer(FeatureLayer layer)
        {

			return QueuedTask.Run(() =>
			{

				String displayField = Renderer.Helpers.SDKHelpers.GetDisplayField(layer);
				String name = layer.Name;
				ArcGIS.Core.Data.FeatureClass fclass = layer.GetFeatureClass();

				FeatureClassInfo fcInfo;

				if (fclass != null)
				{

					fcInfo = FeatureClassGetInfo(fclass).Result;
					fcInfo.sourceMissing = false;
				}
				else
                {
					fcInfo = new FeatureClassInfo();
					fcInfo.sourceMissing = true;
                }
				fcInfo.displayField = displayField;
				// The layer name replaces the class name set by FeatureClassGetInfo.
				fcInfo.name = name;
				fcInfo.mapLayerId = DataServiceInfo.LayerIdFromLayer(layer);
				var parent = layer.Parent;
				if (parent != null)
				{
					var group = parent as ArcGIS.Desktop.Mapping.GroupLayer;
					if (group != null)
					{
						string parentLayerId = DataServiceInfo.LayerIdFromLayer(group);
						fcInfo.parentLayerId = parentLayerId;

					}


				}


				return fcInfo;
			});
		}

		/// <summary>
		/// True only when the layer has fields whose aliases are exactly "SEGYFile" and
		/// "SeismicZDomain"; field names are not checked.
		/// </summary>
		public static Task<bool> LayerIsSeismicLine(FeatureLayer layer)
        {
			return QueuedTask.Run(() =>
			{
				var fields = layer.GetFieldDescriptions();
				var segyField = fields.Exists(d => d.Alias == "SEGYFile");
				var sdpField = fields.Exists(d => d.Alias == "SeismicZDomain");

				return segyField && sdpField;
            });
        }

		/// <summary>
		/// Queries a layer's feature class while honoring the layer's definition query. A null
		/// layer gives an empty result, and a layer without a data source throws.
		/// </summary>
		public static Task<QueryResult> QueryFromFeatureLayer(FeatureLayer featureLayer, string @where = null, List<string> outFields = null, bool returnGeometry = false,
			string outSR = null, List<long> objectIds = null, bool returnIdsOnly = false,
			ArcGIS.Core.Geometry.Geometry filterGeometry = null,
			SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Unknown,
			double geometryFilterDistance=0,
			double maxAllowableOffset = 0
			)
		{
			return QueuedTask.Run(() =>
			{

				if (featureLayer == null)
				{
					return new QueryResult();
				}

				string definitionQuery = featureLayer.DefinitionQuery;
				// With no where clause the definition query is used as is. Otherwise both are
				// ANDed, so "POP > 10" with "STATE = 'X'" becomes "(POP > 10) AND (STATE = 'X')".
				if (where == null || where == "")
				{
					where = definitionQuery;
				}
				else if (definitionQuery != "")
				{
					where = "(" + where + ") AND (" + definitionQuery + ")";
				}
				ArcGIS.Core.Data.FeatureClass featureClass = featureLayer.GetFeatureClass();



				if (featureClass == null)
				{
					throw new Exception("Feature class is missing");
				}

				var query = FeatureClassDoQuery(featureClass, where, outFields, returnGeometry, outSR, objectIds, returnIdsOnly,
					filterGeometry,
					filterGeometrySpatialRelationship,
					geometryFilterDistance,
					maxAllowableOffset);


				// Waits for the inner query while still inside this queued task, then returns its
				// result.
				query.Wait();

				return query.Result;


			});
		}



	}
}
