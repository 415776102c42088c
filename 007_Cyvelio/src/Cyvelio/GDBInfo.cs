using ArcGIS.Core.CIM;
using ArcGIS.Core.CIM.CyvelioExtensions;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Exceptions;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio
{
    /// <summary>
    /// Get information about a file geodatabase
    /// </summary>
    public class GDBInfo
    {
        /// <summary>
        /// Determines if the ArcGIS Pro FieldType is a numeric type
        /// </summary>
        /// <param name="ft">The ArcGIS.Core.Data.FieldType to test</param>
        /// <returns>True if the field is numeric</returns>
        private static bool FieldTypeIsNumeric(ArcGIS.Core.Data.FieldType ft)
        {
            if (ft == FieldType.Double || ft == FieldType.Integer || ft == FieldType.Single || ft == FieldType.SmallInteger)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Get information about a geodatabase FeatureClass
        /// </summary>
        /// <param name="dbPath">The path to the GDB containing the FeatureClass</param>
        /// <param name="featureclass">The name of the ArcGIS Pro FeatureClass to query</param>
        /// <returns></returns>
        public static Task<FeatureClassInfo> GetInfo(string dbPath, string featureclass)
        {
            // Geodatabase access runs on the queued task. The connection is disposed as soon as
            // the info has been read.
            return QueuedTask.Run(delegate ()
            {
                using (var conn = new TableConnection(dbPath, featureclass))
                {
                    return FeatureClassUtils.FeatureClassGetInfo(conn.featureClass);
                }
            });
        }

        /// <summary>
        /// Executes a query on a ArcGIS Pro FeatureClass
        /// </summary>
        /// <param name="dbPath">The path to the GDB containing the FeatureClass</param>
        /// <param name="featureclass">The name of the ArcGIS Pro FeatureClass to query</param>
        /// <param name="where">SQL where expression</param>
        /// <param name="outFields">Fields to return</param>
        /// <param name="returnGeometry">Whether to return feature geometry in query results</param>
        /// <param name="outSR">Spatial reference to output feature geometry in</param>
        /// <param name="objectIds">List of object IDs to return</param>
        /// <param name="returnIdsOnly">Whether to just return a list of IDs that match the query</param>
        /// <param name="returnCountOnly">Whether to only return the count of features that match the query</param>
        /// <param name="filterGeometry">Geometry filter for features to return</param>
        /// <param name="filterGeometrySpatialRelationship">Spatial relationship to use for geometry filtering</param>
        /// <returns>A JSONObject equivalent to the ArcGIS REST Query response for that layer from a MapServer</returns>
        [System.CLSCompliant(false)]
        public static Task<QueryResult> Query(string dbPath, string featureclass, string where = null, List<string> outFields = null,
            bool returnGeometry = false, ArcGIS.Core.Geometry.SpatialReference outSR = null, List<long> objectIds = null,
            bool returnIdsOnly = false, bool returnCountOnly = false, Geometry filterGeometry = null,
            ArcGIS.Core.Data.SpatialRelationship filterGeometrySpatialRelationship = ArcGIS.Core.Data.SpatialRelationship.Undefined)
        {
            // Same pattern as GetInfo: the connection lives only for the duration of the query.
            return QueuedTask.Run(delegate ()
            {
                using (var conn = new TableConnection(dbPath, featureclass))
                {
                    return FeatureClassUtils.FeatureClassDoQuery(conn.table, where, outFields,
                                                                    returnGeometry, outSR, objectIds, returnIdsOnly,
                                                                    returnCountOnly, filterGeometry, filterGeometrySpatialRelationship);
                }
            });
        }

        /// <summary>
        /// A single static lock, so concurrent GetItems calls fill their lists one block at a time.
        /// </summary>
        private static readonly object _lockGdbDefinitions = new object();

        /// <summary>
        /// Lists feature classes only. The definitions are fetched on the calling thread, the
        /// fields are read in a queued task the caller blocks on, and the list comes back as an
        /// already completed task.
        /// </summary>
        [System.CLSCompliant(false)]
        public static Task<List<GdbItem>> GetFeatureClassItems(ArcGIS.Core.Data.Geodatabase gdb)
        {
            //Get feature class definitions - using GetDefinitions for better performance.

            var gdbDefinitions = new List<GdbItem>();
            Uri uri = gdb.GetPath();
            // LocalPath gives a form like C:\data\a.gdb. GetItems stores AbsolutePath instead,
            // like /C:/data/a.gdb with %20 for spaces.
            string path = uri.LocalPath;

            var fcdefinitions = gdb.GetDefinitions<ArcGIS.Core.Data.FeatureClassDefinition>();

            QueuedTask.Run(()=> {

                foreach (var fcdefinition in fcdefinitions)
                {
                    var fieldsjson = fcdefinition.GetFields().Select(f => new SimpleFieldDescription
                    {
                        name = f.Name,
                        type = f.FieldType.ToString(),
                        alias = f.AliasName
                    }).ToList();
                    var item = new GdbItem()
                    {
                        Name = fcdefinition.GetName(),
                        Type = fcdefinition.DatasetType.ToString(),
                        GDBPath = path,
                        fields = fieldsjson
                    };
                    gdbDefinitions.Add(item);
                }

            }).Wait();

            return Task.FromResult<List<GdbItem>>(gdbDefinitions);
        }

        /// <summary>
        /// Reads the geodatabase directly, so it must run where Pro allows data access, as the
        /// string overload does inside QueuedTask.Run. Order: feature classes, then tables, then
        /// raster datasets.
        /// </summary>
        [System.CLSCompliant(false)]
        public static List<GdbItem> GetItems(ArcGIS.Core.Data.Geodatabase gdb)
        {
            var gdbDefinitions = new List<GdbItem>();

            string path = gdb.GetPath().AbsolutePath;

            var fcdefinitions = gdb.GetDefinitions<ArcGIS.Core.Data.FeatureClassDefinition>();
            lock (_lockGdbDefinitions)
            {
                foreach (var fcdefinition in fcdefinitions)
                {
                    var fieldsjson = fcdefinition.GetFields().Select(f => new SimpleFieldDescription
                    {
                        name = f.Name,
                        type = f.FieldType.ToString(),
                        alias = f.AliasName
                    }).ToList();
                    var item = new GdbItem()
                    {
                        Name = fcdefinition.GetName(),
                        Type = fcdefinition.DatasetType.ToString(),
                        GDBPath = path,
                        fields = fieldsjson
                    };
                    gdbDefinitions.Add(item);
                }
            }

            var tbdefinitions = gdb.GetDefinitions<ArcGIS.Core.Data.TableDefinition>();

            lock (_lockGdbDefinitions)
            {
                foreach (var tdefinition in tbdefinitions)
                {
                    var fieldsjson = tdefinition.GetFields().Select(f => new SimpleFieldDescription
                    {
                        name = f.Name,
                        type = f.FieldType.ToString(),
                        alias = f.AliasName
                    }).ToList();
                    var item = new GdbItem()
                    {
                        Name = tdefinition.GetName(),
                        Type = tdefinition.DatasetType.ToString(),
                        GDBPath = path,
                        fields = fieldsjson
                    };
                    gdbDefinitions.Add(item);
                }
            }
            var rsdefinitions = gdb.GetDefinitions<ArcGIS.Core.Data.Raster.RasterDatasetDefinition>();

            lock (_lockGdbDefinitions)
            {
                foreach (var definition in rsdefinitions)
                {
                    // Raster entries get no field list, so their fields stay null.
                    var item = new GdbItem()
                    {
                        Name = definition.GetName(),
                        Type = definition.DatasetType.ToString(),
                        GDBPath = path
                    };
                    gdbDefinitions.Add(item);
                }
            }

            return gdbDefinitions;
        }

        public static Task<List<GdbItem>> GetItems(string gdbpath)
        {
            return QueuedTask.Run(delegate ()
            {
                // The path must open as a geodatabase. Any other datastore becomes null here, and
                // GetItems then calls GetPath on null.
                using (var gdb = DatabaseUtils.getDataStoreFromPath(gdbpath,
                   DatabaseUtils.ConnectionType.FEATURECLASS) as ArcGIS.Core.Data.Geodatabase) // Geodatabase connections only
                {
                    return GetItems(gdb);
                }
            });
        }

        [System.CLSCompliant(false)]
        public static Task<List<GdbItem>> ListFeaturesClassesFromFeatureLayerGDB(FeatureLayer featureLayer)
        {
            return QueuedTask.Run(delegate ()
            {
                // Non-geodatabase sources such as shapefile folders give null and an empty list.
                using (var fgdb = featureLayer.GetFeatureClass().GetDatastore() as ArcGIS.Core.Data.Geodatabase) // Geodatabase connections only
                {
                    if (fgdb == null)
                        return Task.Run(() => { return new List<GdbItem>(); }); // not a gdb

                    return GetFeatureClassItems(fgdb);
                }

            });
        }

    }
}
