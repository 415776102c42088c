/*
 * Static helpers that connect ArcGIS Pro map layers to the add-in's own data. They read layer
 * symbology as JSON, export raster pixels, query and edit features, find maps and layers by URI,
 * refresh layers whose source changed, and read or write per-layer vertical metadata. Most public
 * methods wrap their work in QueuedTask.Run, so the Pro SDK calls run on the main CIM thread and
 * the caller gets a Task. Others call the SDK directly, so they must be called from code already
 * on that thread. Map lookups go through GetMapByUri, then getLayerByUri or
 * getLayersWithSourceToPath, and end in refreshLayer or addLayerToMap. Edits mostly go through
 * EditOperation, while the synchronous FeatureClassAddFeature overload writes rows directly.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Autofac;
using Demo;
using Renderer.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Cyvelio.compute;
using Cyvelio.Metadata;

namespace Cyvelio
{
    public class LayerUtils
    {
       
        /// <summary>
        /// Returns the layer's drawing definition as JSON: the renderer for feature layers and the
        /// colorizer for raster layers. Any other layer type gets a JSON object holding
        /// error.message instead of an exception, so callers always receive JSON text. The SDK
        /// getters are not wrapped in QueuedTask here, so the caller must already be on the main
        /// CIM thread.
        /// </summary>
        public static string getLayerSymbology(Layer layer)
        {

            if (layer is FeatureLayer featureLayer)
            {

                CIMRenderer cimLayer = featureLayer.GetRenderer();
                return cimLayer.ToJson();

            }
            else if (layer is RasterLayer rasterLayer)
            {
                var colorizer = rasterLayer.GetColorizer();
                return colorizer.ToJson();
            }
            else {
                // For example, a GroupLayer gives "Failed to get symbology for layer. Layer type
                // GroupLayer is not supported".
                string msg = "Failed to get symbology for layer. Layer type " +
                   layer.GetType().Name + " is not supported";

                // Builds the error object by string concatenation, giving {"error": {"message" :
                // "<msg>"}}.
                return "{\"error\": {\"message\" : \"" + msg + "\"}}";
            }

        }

        /// <summary>
        /// Resolves the raster dataset behind a layer. A broken connection throws first. A
        /// BasicRasterLayer uses its own raster, and a MosaicLayer goes through its image
        /// sub-layer. Every other layer type returns null, and callers such as ExportFromLayer pass
        /// that null on.
        /// </summary>
        public static BasicRasterDataset ReadRasterDatasetFromLayer(Layer layerObject)
        {
            
            // Checked before any raster access, so a layer whose source cannot be found fails with
            // this message rather than somewhere inside GetRaster.
            if (layerObject.ConnectionStatus == ConnectionStatus.Broken)
            {
                throw new Exception("Raster Dataset is missing");
            }

            if (layerObject is BasicRasterLayer rasterLayer)
            {
               return (layerObject as BasicRasterLayer).GetRaster().GetRasterDataset();
               
            }
            else if (layerObject is MosaicLayer mosaicLayer) {
                return (layerObject as MosaicLayer).GetImageLayer().GetRaster().GetRasterDataset();
            }

            return null;
        }


        
        /// <summary>
        /// Runs on the main CIM thread. It resolves the layer's dataset, then hands the whole
        /// request to RasterData.ExportFromRasterDataset: output size in pixels, band ids, the
        /// xmin..xmax / ymin..ymax extent, the nodata settings and the spatial reference string.
        /// </summary>
        public static Task<RawRasterData> ExportFromLayer(Layer layer,int width, int height, List<long> bandIds_list, double xmin, double xmax, double ymin, double ymax,bool hasNoData, double? noDataValue, string sref)
        {
            return QueuedTask.Run(() =>
            {

              
                BasicRasterDataset basicRasterDataset = ReadRasterDatasetFromLayer(layer);
                // The band count is read only for a BasicRasterLayer; mosaic and other layers pass
                // -1.
                int bandCount = layer is BasicRasterLayer rasterLayer ? rasterLayer.GetRaster().GetBandCount() : -1;

                return RasterData.ExportFromRasterDataset(
                    basicRasterDataset,
                    width, height, bandIds_list,
                    xmin,xmax,ymin,ymax,
                    hasNoData,noDataValue,
                    sref,bandCount
                );

                

            });

        }


       /// <summary>
       /// Passes the layer's feature class and the requested object ids to
       /// SeismicLineInfoHelper.ReadFromFeatureClass and returns its dictionary unchanged.
       /// </summary>
       [CLSCompliant(false)]
        public static Dictionary<long, SeismicInfo> SeismicInfoFromFeatureLayer(FeatureLayer featureLayer, List<long> objectIds)
        {
            return SeismicLineInfoHelper.ReadFromFeatureClass(featureLayer.GetFeatureClass(), objectIds);
        }

       /// <summary>
       /// Passes the feature class, object ids and target spatial reference to
       /// SeismicLineInfoHelper.SeismicTraceInfo and returns its result unchanged.
       /// </summary>
       [CLSCompliant(false)]
        public static Dictionary<long, System.Text.Json.Nodes.JsonObject> SeismicNavigation(FeatureLayer featureLayer, List<long> objectIds,SpatialReference sref)
        {
            return SeismicLineInfoHelper.SeismicTraceInfo(featureLayer.GetFeatureClass(), objectIds, sref);
        }


        /// <summary>
        /// Returns the points where two features cross, each feature chosen by layer and object id,
        /// as [x, y] pairs in outSR. A missing feature or no crossing gives an empty array, never
        /// null. For example, two polylines crossing once give one pair. Crossing at two places
        /// gives a Multipoint and so two pairs. No thread switch happens here, so the caller must
        /// be on the main CIM thread.
        /// </summary>
        public static double[][] GetFeaturesIntersection(FeatureLayer flA,long oidA,FeatureLayer flB, long oidB, SpatialReference outSR)
        {
          
            Geometry geometryA = GetFeatureGeometry(flA, oidA);
            Geometry geometryB = GetFeatureGeometry(flB, oidB);

            

            if (geometryA == null || geometryB == null)
                return Array.Empty<double[]>();

            // Both geometries are brought into outSR before intersecting, so the result's
            // coordinates are already in the requested system. Projection is skipped when the
            // references are equal.
            if (!geometryA.SpatialReference.IsEqual(outSR))
            {
                var transformation = ProjectionTransformation.Create(geometryA.SpatialReference, outSR);
                geometryA = GeometryEngine.Instance.ProjectEx(geometryA, transformation);
            }

            if (!geometryB.SpatialReference.IsEqual(outSR))
            {
                var transformation = ProjectionTransformation.Create(geometryB.SpatialReference, outSR);
                geometryB = GeometryEngine.Instance.ProjectEx(geometryB, transformation);
            }


            // Asking for 0-dimension output makes Intersection return crossing points (MapPoint or
            // Multipoint) rather than shared line segments.
            Geometry intersection = GeometryEngine.Instance.Intersection(geometryA, geometryB,GeometryDimensionType.EsriGeometry0Dimension);

            if (intersection == null || intersection.IsEmpty)
                return Array.Empty<double[]>();

            
            var results = new List<double[]>();

           
            // Any result type other than MapPoint or Multipoint adds nothing, so the method
            // returns an empty array.
            if (intersection is MapPoint point)
            {
                results.Add(new[] { point.X, point.Y });
            }
    
            else if (intersection is Multipoint multipoint)
            {
                foreach (var pt in multipoint.Points)
                    results.Add(new[] { pt.X, pt.Y });
            }

            return results.ToArray();
        }

        /// <summary>
        /// Looks up one feature by object id through the layer and returns its shape. It returns
        /// null when no row matches. The using block disposes the cursor on both the return path
        /// and the fall-through path.
        /// </summary>
        private static Geometry GetFeatureGeometry(FeatureLayer featureLayer, long objectId)
        {
            var filter = new QueryFilter
            {
                ObjectIDs = new List<long> { objectId }
            };

            using (var rowCursor = featureLayer.Search(filter))
            {
                if (rowCursor.MoveNext())
                {
                    Feature feature = (Feature)rowCursor.Current;
                    return feature.GetShape();
                }
            }

            return null;
        }

        /// <summary>
        /// Pulls the values of map= and layer= out of a URL-like string by plain substring search.
        /// Key matching ignores case, and each value runs up to the next '&amp;' or the end of the
        /// string. Example: "x?map=Map1&amp;layer=L7" gives ("Map1", "L7"). A key that is absent
        /// leaves its part null. The first occurrence of each key text anywhere in the string is
        /// used.
        /// </summary>
        public static (string mapId, string layerId) ExtractMapAndLayerFromUrl(string url)
        {
            string mapId = null;
            string layerId = null;

            // Check for map=
            int mapIndex = url.IndexOf("map=", StringComparison.OrdinalIgnoreCase);
            if (mapIndex >= 0)
            {
                mapId = url.Substring(mapIndex + "map=".Length);
                // Remove any other params
                int ampIndex = mapId.IndexOf('&');
                if (ampIndex >= 0)
                    mapId = mapId.Substring(0, ampIndex);
            }

            // Check for layer=
            int layerIndex = url.IndexOf("layer=", StringComparison.OrdinalIgnoreCase);
            if (layerIndex >= 0)
            {
                // Same trimming as for the map value: everything from the next '&' on is dropped.
                layerId = url.Substring(layerIndex + "layer=".Length);
                int ampIndex = layerId.IndexOf('&');
                if (ampIndex >= 0)
                    layerId = layerId.Substring(0, ampIndex);
            }
            return (mapId, layerId);
        }

       /// <summary>
       /// Finds a layer, including layers inside groups, by matching a name inside its URI. The
       /// first pass wants a URI ending exactly in "/&lt;layer&gt;.json". Failing that, it takes
       /// the first URI containing "/&lt;layer&gt;." anywhere. Example for "abc": ".../abc.json"
       /// matches in the first pass, ".../abc.xyz" only in the fallback. It returns null when
       /// neither pass matches.
       /// </summary>
       [CLSCompliant(false)]
        public static Layer FindLayerByName2(Map map, string layer)
        {

            foreach (var plainLayer in map.GetLayersAsFlattenedList())
            {
                if (plainLayer.URI != null && plainLayer.URI.EndsWith( "/"+ layer + ".json"))
                {
                    return plainLayer;
                }
            }

            return map.GetLayersAsFlattenedList().OfType<Layer>().Where(l => l.URI.Contains( "/" + layer + ".")).FirstOrDefault();
        }


       /// <summary>
       /// Builds a FeatureClassInfo on the main CIM thread. When the source is reachable, the info
       /// comes from the feature class. Otherwise it starts empty with sourceMissing set. The
       /// layer-level values (display field, name, layer id, parent group id) are filled in either
       /// case, so a layer with a broken source still reports who it is.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<FeatureClassInfo> InfoFromFeatureLayer(FeatureLayer layer)
        {
            return QueuedTask.Run(() =>
            {

                var displayField = SDKHelpers.GetDisplayField(layer);
                var name = layer.Name;

                var featureClass = layer.GetFeatureClass();
                FeatureClassInfo finfo;
                if (featureClass != null)
                {

                    finfo = FeatureClassUtils.FeatureClassGetInfo(featureClass);
                    finfo.sourceMissing = false;
                }
                else {
                    finfo = new FeatureClassInfo();
                    finfo.sourceMissing = true;
                }

                finfo.displayField = displayField;
                finfo.name = name;



                finfo.mapLayerId = DataServiceInfo.LayerIdFromLayer(layer);

                // parentLayerId is set only when the direct parent is a GroupLayer. A layer
                // sitting directly under the map keeps the default value.
                var _parent = layer.Parent;
                if (_parent != null)
                {

                    if (_parent is GroupLayer _parentGroupLayer)
                    {
                        var parentLayerId = DataServiceInfo.LayerIdFromLayer(_parentGroupLayer);
                        finfo.parentLayerId = parentLayerId;
                    }
                }


                return finfo;

            });
        }


        /// <summary>
        /// Scans every feature layer recognised by LayerIsSeismicLine and returns the first feature
        /// whose droid field equals the given value, or null. Layers are tried in flattened-list
        /// order, so the first matching layer wins. Not wrapped in QueuedTask, so the caller must
        /// be on the main CIM thread.
        /// </summary>
        public static Feature searchSeismicFeatureByDroid(Map map,string droid)
        {
            List<FeatureLayer> layers = map.GetLayersAsFlattenedList().OfType<FeatureLayer>().ToList();
            foreach (FeatureLayer fLayer in layers)
            {
                if (LayerIsSeismicLine(fLayer))
                {
                    QueryFilter filter = new QueryFilter
                    {
                        WhereClause = "droid = '" + droid?.Replace("'", "''") +"'"
                    };

                    using (var rowCursor = fLayer.Search(filter))
                    {
                        if (rowCursor.MoveNext())
                        {
                            return rowCursor.Current as Feature;
                        }
                    } 
                }
            }

            return null;
        }

       /// <summary>
       /// A layer counts as a seismic line layer only when its field descriptions include both
       /// aliases "SEGYFile" and "SeismicZDomain". The test checks aliases, not field names, with
       /// exact case-sensitive comparison.
       /// </summary>
       [CLSCompliant(false)]
        public static bool LayerIsSeismicLine(FeatureLayer layer)
        {
            var fieldDescriptions = layer.GetFieldDescriptions();

            bool hasSegy = fieldDescriptions.Exists(d => d.Alias == "SEGYFile");
            bool hasZDomain = fieldDescriptions.Exists(d => d.Alias == "SeismicZDomain");

            return hasSegy && hasZDomain;
        }

       /// <summary>
       /// Runs a query on the main CIM thread after merging the caller's where clause with the
       /// layer's definition query, so results match what the layer shows. Every other option goes
       /// unchanged to FeatureClassUtils.FeatureClassDoQuery. A null layer returns an empty
       /// QueryResult, and a layer without a feature class throws.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<QueryResult> QueryFromFeatureLayer(FeatureLayer featureLayer,
            string where = null,
            List<string> outFields = null,
            bool returnGeometry = false,
            SpatialReference outSR = null,
            List<long> objectIds = null,
            bool returnIdsOnly = false,
            bool returnCountOnly = false,
            Geometry filterGeometry = null,
            SpatialRelationship filterGeometrySpatialRelationship = SpatialRelationship.Undefined,
            double geometryFilterDistance = 0,
            double maxAllowableOffset = 0,
            bool returnExtentOnly = false,
            bool returnEnvelope = false,
            string geometryFilterDistanceUnits = ""
            )
        {
            return QueuedTask.Run(() =>
            {
                if (featureLayer == null)
                {
                    // Still return empty result, not null
                    return new QueryResult();
                }

                string defQuery = ((BasicFeatureLayer)featureLayer).DefinitionQuery;

                // A null or empty where takes the definition query alone. Otherwise both parts are
                // parenthesised and ANDed. Example: where "A=1" and definition "B=2" give "(A=1)
                // AND (B=2)". The parentheses keep an OR in either part from binding across the
                // AND.
                if (@where == null || @where == "")
                {
                    @where = defQuery;
                }
                else
                {
                    if (defQuery != "")
                    {
                        @where = "(" + @where + ") AND (" + defQuery + ")";
                    }
                }
                var featureClass = featureLayer.GetFeatureClass();

                if (featureClass == null)
                {
                    throw new Exception("Feature class is missing");
                }


                QueryResult queryResult = FeatureClassUtils.FeatureClassDoQuery(featureClass,
                    where,
                    outFields,
                    returnGeometry,
                    outSR, objectIds,
                    returnIdsOnly,
                    returnCountOnly,
                    filterGeometry,
                    filterGeometrySpatialRelationship,
                    geometryFilterDistance, maxAllowableOffset,
                    returnExtentOnly, returnEnvelope, geometryFilterDistanceUnits);


                return queryResult;

            });

        }

       /// <summary>
       /// Adds one feature to a feature class with an EditOperation on the main CIM thread. JSON
       /// attributes are converted against the class definition; a null conversion becomes an empty
       /// dictionary so the shape can still be written. The geometry is stored under the class's
       /// shape field, replacing any attribute of that name. Returns the new object id, or null
       /// when Execute fails.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<long?> FeatureClassAddFeature(FeatureClass featureClass, Geometry geometry, Dictionary<string, JsonElement> attributes)
        {
            return QueuedTask.Run(() =>
            {
                var fcdef = featureClass.GetDefinition();
                var rowValues_dict = FeatureClassUtils.jsonDictionaryToTypedDictionary(fcdef, attributes) ?? new Dictionary<string, object>();
                var shapefield = fcdef.GetShapeField();
                rowValues_dict[shapefield] = geometry;

                var editOperation = new EditOperation
                {
                    Name = "Add new feature"
                };


                var rowToken = editOperation.Create(featureClass, rowValues_dict);

                if (editOperation.Execute())
                {
                    // The row token's ObjectID is read after Execute, once the operation has
                    // created the row.
                    return rowToken.ObjectID;
                }

                return default(long?);
            });
        }


       /// <summary>
       /// Synchronous overload that writes straight through a row buffer, with no EditOperation and
       /// no QueuedTask, so it must run on the main CIM thread. Entries in fields whose names the
       /// buffer does not contain are skipped silently. Any exception during creation, shape,
       /// attachment or store turns into a null return.
       /// </summary>
       [CLSCompliant(false)]
        public static long? FeatureClassAddFeature(FeatureClass fc,
            Geometry geometry, 
            Dictionary<string, object> fields,
            ArcGIS.Core.Data.Attachment attachment)
        {


            try
            {

                var rb = fc.CreateRowBuffer();
                

                if (fields != null)
                {
                    foreach (var f in fields)
                    {
                        // FindField returns -1 for a name the class lacks; those entries are
                        // ignored rather than failing the insert.
                        var findex = rb.FindField(f.Key);
                        if (findex != -1)
                        {
                            rb[findex] = f.Value;
                        }
                    }
                }
              
                // The row is created from the buffer first; the shape and attachment are then
                // applied to it and Store writes it.
                var feat = fc.CreateRow(rb);
                
                if (geometry != null)
                {
                    feat.SetShape(geometry);
                }
                
                if (attachment != null)
                {
                    feat.AddAttachment(attachment);
                }

                long objectId = feat.GetObjectID();
                feat.Store();

                return objectId;
            }
            catch (Exception)
            {
                return default;
            }

        }

       /// <summary>
       /// Collects a group layer's details on the main CIM thread: name, URL, spatial reference,
       /// own layer id, parent group id, and one entry per direct child layer. Children whose
       /// domain type is GraphicsLayer are left out. The spatial reference stays unset when the
       /// group has none.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<GroupLayerInfo> GroupLayerGetInfo(GroupLayer groupLayer)
        {
            return QueuedTask.Run(() =>
            {
                var groupinfo = new GroupLayerInfo();



                string mapLayerId = DataServiceInfo.LayerIdFromLayer(groupLayer);


                var definition = groupLayer.GetDefinition();

                groupinfo.name = groupLayer.Name;


                groupinfo.URI = DataServiceInfo.ProUrlFromLayer(groupLayer);

                SpatialReference sr = groupLayer.GetSpatialReference();

                if (sr != null)
                {
                    // The SDK's JSON string is parsed into a JsonObject so it nests as an object,
                    // not a quoted string, when the info is serialised.
                    groupinfo.spatialReference = JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(sr.ToJson());
                }
                


                    List<Layer> layers = groupLayer.Layers.ToList();

                    List<LayerInfoSubLayer> subLayers = new List<LayerInfoSubLayer>();

                    foreach (var layer in layers)
                    {

                        // The service info is built only to read its DomainType for the
                        // graphics-layer filter.
                        DataServiceInfo layerServiceInfo = GroundModelModule.CreateDataServiceInfo(layer);

                        if (layerServiceInfo.DomainType == DomainLayerType.GraphicsLayer) continue; // skip graphics layers for now

                        var layerUrl = DataServiceInfo.ProUrlFromLayer(layer);
                        var id = DataServiceInfo.LayerIdFromLayer(layer);

                        subLayers.Add(new LayerInfoSubLayer
                        {
                            Id = id,
                            Name = layer.Name,
                            Url = layerUrl
                        });
                    }

                    groupinfo.mapLayerId = mapLayerId;




                var _parent = groupLayer.Parent;
                if (_parent != null)
                {

                    if (_parent is GroupLayer _parentGroupLayer)
                    {
                        var parentLayerId = DataServiceInfo.LayerIdFromLayer(_parentGroupLayer);
                        groupinfo.parentLayerId = parentLayerId;
                    }
                }



                groupinfo.subLayers = subLayers;


                return groupinfo;
            });
        }


       /// <summary>
       /// Replaces a feature's attributes and shape by object id with an EditOperation on the main
       /// CIM thread. The shape field is always included, so the geometry passed in is written as
       /// given, with no reprojection here. Returns false when the id is not found or Execute
       /// fails.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<bool> FeatureClassModifyFeature(FeatureClass featureClass, long objectId, Geometry geometry, Dictionary<string, JsonElement> attributes)
        {
            return QueuedTask.Run(() =>
            {


                var fclassdef = featureClass.GetDefinition();

               
                var rowValues_dict = FeatureClassUtils.jsonDictionaryToTypedDictionary(fclassdef,attributes) ?? new Dictionary<string, object>();
                var shapeField = fclassdef.GetShapeField();
                rowValues_dict[shapeField] = geometry;
          


                long[] objectIds = { objectId };
                QueryFilter queryFilter = new QueryFilter { ObjectIDs = objectIds };

                // A recycling cursor is enough because only the first row is used, and it is used
                // before the cursor advances.
                using (RowCursor rowCursor = featureClass.Search(queryFilter, true))
                {
                    if (rowCursor.MoveNext())
                    {
                        using (Row row = rowCursor.Current)
                        {
                            var editOperation = new EditOperation();
                            editOperation.Modify(row, rowValues_dict);

                            if (editOperation.Execute())
                            {
                                return true;
                            }
                        }
                    }

                    return false;


                }


            });
        }


       /// <summary>
       /// Layer-based add. EditOperation.Create receives the layer and geometry directly. On
       /// failure it throws with Pro's error message, or a default text when that message is empty,
       /// whereas the class-based overload returns null.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<long?> FeatureLayerAddFeature(FeatureLayer featureLayer, Geometry geometry, Dictionary<string, JsonElement> attributes)
        {
            return QueuedTask.Run(() =>
            {
                var rowValues_dict = FeatureClassUtils.jsonDictionaryToTypedDictionary(featureLayer.GetFeatureClass().GetDefinition(), attributes) ?? new Dictionary<string, object>();
                

                var editOperation = new EditOperation();
                editOperation.Name = "Add new feature";
                editOperation.SelectNewFeatures = false;  //don't do this if we are not using this for editing purpouses

                var rowToken = editOperation.Create(featureLayer, geometry, rowValues_dict);

                if (editOperation.Execute())
                {
                    return rowToken.ObjectID;
                }
                else
                {
                    string msg = editOperation.ErrorMessage;

                    if (msg == null || msg == "")
                    {
                        msg = "Failed to add feature to layer";
                    }

                    throw new Exception(msg);
                }
            });
        }


       /// <summary>
       /// Modifies a feature through its layer on the main CIM thread and returns Execute's result.
       /// The geometry is first projected into the feature class's spatial reference when both
       /// references are known and differ.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<bool> FeatureLayerModifyFeature(FeatureLayer featureLayer, long objectId, Geometry geometry, Dictionary<string, JsonElement> attributes)
        {
            return QueuedTask.Run(() =>
            {
                var fcdef = featureLayer.GetFeatureClass().GetDefinition();
                var rowValues_dict = FeatureClassUtils.jsonDictionaryToTypedDictionary(fcdef, attributes) ?? new Dictionary<string, object>();

                // No geometry, or a geometry without a spatial reference, skips projection and is
                // passed to Modify as is.
                if (geometry != null && geometry.SpatialReference != null && !geometry.SpatialReference.IsEqual(fcdef.GetSpatialReference()))
                {
                    var transformation = ProjectionTransformation.Create(geometry.SpatialReference, fcdef.GetSpatialReference());
                    geometry = GeometryEngine.Instance.ProjectEx(geometry, transformation);
                }

                var editOperation = new EditOperation();
                editOperation.Modify(featureLayer, objectId, geometry, rowValues_dict);

                if (editOperation.Execute())
                {
                    return true;
                }

                return false;

            });
        }


       /// <summary>
       /// Deletes one feature by object id with an EditOperation on the main CIM thread. It returns
       /// Execute's success flag.
       /// </summary>
       [CLSCompliant(false)]
        public static Task<bool> DeleteFeature(FeatureLayer featureLayer, long objectId)
        {
            return QueuedTask.Run(() =>
            {

               

                var editOperation = new EditOperation();
                editOperation.Delete(featureLayer, objectId);

                if (editOperation.Execute())
                {
                    return true;
                }
               

                return false;

            });

        }



        /// <summary>
        /// Returns the TableView of an open table pane showing the same map member as the layer,
        /// compared by URI. Returns null when no such pane is open. A pane must implement both
        /// interfaces: ITablePane supplies MapMember and ITablePaneEx supplies TableView.
        /// </summary>
        public static TableView getTableView(Layer layer)
        {
           
                foreach (var pane in FrameworkApplication.Panes)
                {                  
                    if (pane is ITablePane tablePane && pane is ITablePaneEx tablePaneEx && tablePane.MapMember.URI == layer.URI)
                    {
                        return tablePaneEx.TableView;
                    }
                }
                
            

            return null;
        }


        /// <summary>
        /// Refreshes everything that shows a layer after its data changed. It clears the display
        /// cache, then gives a raster layer a new stretch colorizer. A feature layer's open
        /// attribute table is refreshed if present. Finally the map's chrome pane view model
        /// reloads the layer.
        /// </summary>
        private static async void refreshLayer(Layer layer)
        {

            layer.ClearDisplayCache();


            if (layer is RasterLayer rasterLayer)
            {
                // A default StretchColorizerDefinition replaces whatever colorizer the raster had,
                // so any custom raster symbology is reset.
                var stretch = new StretchColorizerDefinition();

                var newColorizer =  ((await rasterLayer.CreateColorizerAsync(stretch)) as CIMRasterStretchColorizer);
                rasterLayer.SetColorizer(newColorizer);
            }

            if (layer is FeatureLayer)
            {
                var tView = getTableView(layer);
                // The table view is refreshed only when it reports IsReady.
                if (tView != null && tView.IsReady)
                {
                    tView.Refresh();
                }
            }

            // The chrome pane view model is looked up by the layer's map URI. When none is found,
            // the reload step is skipped.
            var chPaneViewMOdel = ChromePaneViewModel.getChromePaneViewModelForMap(layer.Map.URI);

            if (chPaneViewMOdel != null)
            {
                chPaneViewMOdel.ReloadLayer(layer);
            }

        }


        /// <summary>
        /// Refreshes the layer named by an input item's map and layer URIs. A missing URI, or a
        /// layer that cannot be resolved, ends the call without action.
        /// </summary>
        public static void updateDataSource(ProInputItem inputLayer)
        {
            if (inputLayer.MapUri == null) { return;  }
            if (inputLayer.LayerUri == null) { return; }

           
            var layer = getLayerByUri(inputLayer.MapUri, inputLayer.LayerUri);
            if (layer == null) { return; }
            refreshLayer(layer);
        }

        /// <summary>
        /// For a data path, refreshes every layer in the map that already reads from it. When none
        /// exists, it adds a new layer for the path instead. An empty path or map URI does nothing.
        /// </summary>
        public static void addOrUpdateDataSource(string path,string mapUri)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (string.IsNullOrEmpty(mapUri)) return;



            var layers = getLayersWithSourceToPath(path, mapUri);

           

            if (layers.Count() > 0)
            {
              
                foreach (var layer in layers)
                {
                    refreshLayer(layer);
                }

                return;
            }

           
            addLayerToMap(path,mapUri);

        }




        /// <summary>
        /// Collects the layers whose GetPath equals a Uri built from the path. Layers without a
        /// path are skipped, and an unknown map gives an empty array. new Uri throws
        /// UriFormatException for a relative or malformed path.
        /// </summary>
        public static Layer[] getLayersWithSourceToPath(string path, string mapUri)
        {
            List<Layer> layersWithSource = new List<Layer>();
            var uri = new Uri(path);

            Map map = GetMapByUri(mapUri);

            if (map == null) return layersWithSource.ToArray();

            foreach (var layer in map.GetLayersAsFlattenedList())
            {
                var layerPath = layer.GetPath();
                if (layerPath != null && layerPath.Equals(uri))
                {
                    layersWithSource.Add(layer);
                }
            };

            return layersWithSource.ToArray();
        }

       

        /// <summary>
        /// Creates a layer from the URL in the active map view's map. Returns null when no map view
        /// is active.
        /// </summary>
        public static Layer addLayerToCurrentMap(string dataUrl)
        {
            var mapView = MapView.Active;

            if (mapView == null) { return null; }

            Map map = mapView.Map;


            return LayerFactory.Instance.CreateLayer(new Uri(dataUrl), map);

        }

        /// <summary>
        /// Same as addLayerToCurrentMap but targets the map found by GetMapByUri. Returns null when
        /// that map is not found.
        /// </summary>
        public static Layer addLayerToMap(string dataUrl,string MapURI)
        {
            Map map = GetMapByUri(MapURI);

            if (map != null)
            {
                return LayerFactory.Instance.CreateLayer(new Uri(dataUrl), map);
            }

            return null;
        }

        /// <summary>
        /// Searches the current project's map items and returns the first whose path equals mapUri,
        /// or whose map name from DataServiceInfo.GetMapNameFromCIMPATH equals it. Returns null
        /// when there is no open project or no match.
        /// </summary>
        public static Map GetMapByUri(string mapUri)
        {
            Map map = null;
            if (Project.Current != null)
            {
                var mapItems = Project.Current.GetItems<MapProjectItem>();
               
                foreach (var mapItem in mapItems)
                {
                    if (mapItem.Path == mapUri || DataServiceInfo.GetMapNameFromCIMPATH(mapItem.Path) == mapUri)
                    {
                        map = mapItem.GetMap();
                        break;
                    }
                }

            }

            return map;
        }

        /// <summary>
        /// Matches the layer URI exactly, with case-sensitive comparison, against every layer in
        /// the map including those inside groups.
        /// </summary>
        public static Layer getLayerByUri(string mapUri, string layerUri)
        {
            Map map = GetMapByUri(mapUri);


            if (map != null)
            {
                foreach (var layer in map.GetLayersAsFlattenedList())
                {

                    if (layer.URI == layerUri)
                    {
                        return layer;
                    }
                }

            }

            return null;
        }


        /// <summary>
        /// Lazily yields the features in the layer's selection, optionally narrowed by queryfilter.
        /// Nothing runs until enumeration starts. Each Row is disposed when the iteration moves
        /// past it, and the cursor recycles rows, so callers must read values before advancing.
        /// </summary>
        public static IEnumerable<Feature> FeatureLayerGetSelectedFeatures(FeatureLayer Layer, QueryFilter queryfilter = null)
        {
            var fc = Layer.GetFeatureClass();
            var selection = Layer.GetSelection();



            RowCursor rowCursor = selection.Search(queryfilter, true);
            while (rowCursor.MoveNext())
            {
                using (Row row = rowCursor.Current)
                {
                    yield return row as Feature;
                }
            }

        }


        /// <summary>
        /// Same lazy pattern over every feature the layer's Search returns, with a non-recycling
        /// cursor. Each row is still disposed once iteration moves on.
        /// </summary>
        public static IEnumerable<Feature> FeatureLayerGetAllFeatures(FeatureLayer Layer, QueryFilter queryfilter = null)
        {
            var fc = Layer.GetFeatureClass();


            RowCursor rowCursor = Layer.Search(queryfilter);
            while (rowCursor != null && rowCursor.MoveNext())
            {
                using (Row row = rowCursor.Current)
                {
                    yield return row as Feature;
                }
            }

        }

        /// <summary>
        /// Stores a layer's vertical unit in the metadata service on the main CIM thread and saves
        /// it. The layer URI is registered as an alias of the computed dataset key. Feature layers
        /// keep or create GenericFeatureClassMetadata, and other layers RasterMetadata. An existing
        /// record of the other type fails the cast and is replaced by a fresh one.
        /// </summary>
        public static Task<bool> SetMetadata(Layer layer, UnitDimension domain, ZUnit unit)
        {
            return QueuedTask.Run(() =>
            {
                if (layer == null) return false;

                var mgr = GroundModelModule.Container.Resolve<IMetadataService>();
                var key = MetadataTocScanner.ComputeDatasetKey(layer);
                mgr.RegisterUriAlias(layer.URI, key);
                var existing = mgr.Get(key);

                if (layer is FeatureLayer fl2)
                {
                    var fcm = existing as GenericFeatureClassMetadata ?? new GenericFeatureClassMetadata();
                    // HasZ is read from the class definition only for a new record, and is false
                    // when the feature class is missing.
                    if (existing == null) fcm.HasZ = fl2.GetFeatureClass()?.GetDefinition().HasZ() ?? false;
                    fcm.ZUnit = unit;
                    mgr.Set(key, fcm);
                }
                else
                {
                    var rm = existing as RasterMetadata ?? new RasterMetadata();
                    rm.Unit = unit;
                    mgr.Set(key, rm);
                }

                mgr.Save();
                return true;
            });
        }

        /// <summary>
        /// Reads metadata through the canonical form of the computed key, so a record stored under
        /// an alias is still found. Without a record it returns the three keys with empty strings.
        /// Null display values also become empty strings. hasZ is added only for feature-class
        /// metadata, and a null layer yields null.
        /// </summary>
        public static Task<System.Collections.Generic.Dictionary<string, object>> GetMetadata(Layer layer)
        {
            return QueuedTask.Run(() =>
            {
                if (layer == null) return null;

                var mgr = GroundModelModule.Container.Resolve<IMetadataService>();
                var rawKey = MetadataTocScanner.ComputeDatasetKey(layer);
                var key = mgr.ResolveToCanonical(rawKey);
                var existing = mgr.Get(key);

                if (existing == null)
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["datasetType"]    = "",
                        ["verticalDomain"] = "",
                        ["unit"]           = ""
                    };

                var result = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["datasetType"]    = existing.DatasetType,
                    ["verticalDomain"] = existing.DomainDisplay ?? "",
                    ["unit"]           = existing.UnitDisplay   ?? ""
                };

                if (existing is GenericFeatureClassMetadata fcm)
                {
                    result["hasZ"] = fcm.HasZ;
                }

                return result;
            });
        }

        /// <summary>
        /// Sets one field of one feature in a file geodatabase opened from gdbPath, running on the
        /// main CIM thread. The feature is found by an OBJECTID where clause built from the numeric
        /// id. Nothing happens when no row matches.
        /// </summary>
        public static async void UpdateFieldAsync(string gdbPath, string featureClassName, long objectId, string fieldName, object newValue)
        {
            await QueuedTask.Run(() =>
            {
                using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                using (var tmpfeatureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                {
                    // Query the specific feature to update
                    QueryFilter queryFilter = new QueryFilter
                    {
                        WhereClause = $"OBJECTID = {objectId}"
                    };

                    using (var cursor = tmpfeatureClass.Search(queryFilter, false))
                    {
                        if (cursor.MoveNext())
                        {
                            using (var feature = (Feature)cursor.Current)
                            {
                                var editOperation = new EditOperation
                                {
                                    Name = "Edit existing feature",
                                    SelectNewFeatures = false
                                };


                                // ApplyEdits runs the field assignment and Store as one edit on
                                // the geodatabase; Store inside the delegate is what persists the
                                // new value.
                                geodatabase.ApplyEdits(() =>
                                {
                                    feature[fieldName] = newValue;
                                    feature.Store();


                                });
                            }
                        }
                    }
                }
            });
        }
    }
}
