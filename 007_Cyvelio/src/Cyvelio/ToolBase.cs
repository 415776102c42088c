/*
 * Opens ArcGIS Pro tables and rasters either through a layer found in a map by URI or through a
 * workspace path and name. It also turns a byte mask of marked grid cells into a world-space
 * polygon, collects size, extent and statistics of rasters, and sends log messages to a docking
 * pane. ProInputLoaderGM picks the connection kind and throws unless the result reports Ok.
 * LivetraceCalculator must be initialized before its Add methods and getPolygon. getPolygon runs a
 * chain of geoprocessing tools on temporary datasets in the in-memory workspace, then maps pixel
 * coordinates through an affine transform. DockPaneLogger holds messages until the pane can be
 * found.
 */
using Microsoft.Extensions.Logging;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Core.Data.PluginDatastore;
using ArcGIS.Core.Data.Raster;
using PelriZa.Core.Scanner;
using System.Windows;

namespace Cyvelio
{
    /// <summary>
    /// Selects a layer-backed or a path-backed connection for each input item and fails loudly when
    /// the connection cannot be used.
    /// </summary>
    public class ProInputLoaderGM : ProInputItemLoaderInterface
    {
        public ProInputLoaderGM()
        {  }

        /// <summary>
        /// Callers get either a connection whose Ok() returned true or an exception. A null item is
        /// rejected before any connection is built.
        /// </summary>
        public override TableConnectionBase getFeatureClassConnection(ProInputItem inputItem)
        {
            if (inputItem == null)
            {
                throw new Exception("Invalid input item");
            }
            TableConnectionBase tableConn = null;
            // Both URIs must be non-empty to use the map layer. If either one is "", the item is
            // opened from ItemPath and ItemName instead.
            if (inputItem.MapUri != "" && inputItem.LayerUri != "")
            {
                tableConn = new FeatureLayerConnection(inputItem.MapUri, inputItem.LayerUri);
            }
            else
            {
                tableConn = new TableConnection(inputItem.ItemPath, inputItem.ItemName);
            }
            if (!tableConn.Ok())
            {
                throw new Exception("Failed to open feature class");
            }
            return tableConn;
        }

        /// <summary>
        /// Uses the same layer-versus-path rule as getFeatureClassConnection, and throws when no
        /// connection was built or Ok() is false.
        /// </summary>
        public override RasterConnectionBase getRasterConnection(ProInputItem inputItem)
        {
            RasterConnectionBase rasterConn = null;
            if (inputItem.MapUri != "" && inputItem.LayerUri != "")
            {
                rasterConn = new RasterDatasetLayerConnection(inputItem.MapUri, inputItem.LayerUri);
            }
            else
            {
                rasterConn = new RasterConnection(inputItem.ItemPath, inputItem.ItemName);
            }
            if (rasterConn == null || !rasterConn.Ok())
            {
                throw new Exception("Failed to open raster");
            }
            return rasterConn;
        }
    }

    /// <summary>
    /// Table connection that reads its feature class and definition query from a map layer resolved
    /// by URI, not from a dataset path.
    /// </summary>
    public class FeatureLayerConnection : TableConnectionBase
    {
        private FeatureLayer featureLayer_;

        public FeatureLayerConnection(string mapUri, string layerUri)
        {
            // A layer that does not resolve, is not a BasicFeatureLayer, or is not a FeatureLayer
            // leaves featureLayer_ null, which Ok() then reports as failure.
            BasicFeatureLayer layer = LayerUtils.getLayerByUri(mapUri, layerUri) as BasicFeatureLayer;
            if(layer!=null)
            {
                featureLayer_ = layer as FeatureLayer;
            }
        }

        /// <summary>
        /// Asks the layer for its feature class on every access.
        /// </summary>
        public override FeatureClass featureClass { get { return featureLayer_.GetFeatureClass(); } }
        /// <summary>
        /// Null when no layer was resolved or the layer has no active definition query. Otherwise
        /// returns only that query's where clause text.
        /// </summary>
        public override string activeDefinitionQuery
        {
            get
            {
                if (featureLayer_ == null)
                    return null;
                if (featureLayer_.ActiveDefinitionQuery == null)
                    return null;
                return featureLayer_.ActiveDefinitionQuery.WhereClause;
            }
        }

        public override bool isFeatureClass => true;

        public override bool Ok()
        {
            return featureLayer_ != null && featureLayer_.GetFeatureClass() != null;
        }

        /// <summary>
        /// Holds only a reference to a map layer, so nothing is released here.
        /// </summary>
        public override void Dispose()
        {
        }
    }

    /// <summary>
    /// Raster connection that takes its dataset from the raster of a map layer resolved by URI.
    /// </summary>
    public class RasterDatasetLayerConnection : RasterConnectionBase
    {
        private ArcGIS.Core.Data.Raster.Raster layerRaster_;

        public RasterDatasetLayerConnection(string mapUri, string layerUri)
        {
            BasicRasterLayer layer = LayerUtils.getLayerByUri(mapUri, layerUri) as BasicRasterLayer;
            if(layer!=null)
            {
                // rasterDataset is assigned only when the layer resolves. Otherwise it stays null
                // and Ok() returns false.
                layerRaster_ = layer.GetRaster();
                rasterDataset = layerRaster_.GetRasterDataset();
            }
        }

        public override BasicRasterDataset rasterDataset { get; protected set; }

        public override bool Ok() => rasterDataset != null;

        /// <summary>
        /// Disposes the dataset obtained from the layer's raster and drops the raster reference.
        /// </summary>
        public override void Dispose()
        {
            rasterDataset?.Dispose();
            layerRaster_ = null;
        }
    }

    /// <summary>
    /// Accumulates a width-by-height mask of cells that carry signal and converts the marked area
    /// into a polygon.
    /// </summary>
    public class LivetraceCalculator : ILivetraceCalculator
    {
        /// <summary>
        /// Indexed as [column, flipped row]. A 1 marks a cell and a 0 leaves it unmarked. Marks
        /// only ever accumulate until initialize is called again.
        /// </summary>
        private byte[,] data;
        private long width, height;

        public LivetraceCalculator()
        {

        }

        /// <summary>
        /// Must run before AddTimeslice, AddCol or getPolygon. It allocates a new mask, so any
        /// earlier marks are discarded.
        /// </summary>
        public void initialize(long width, long height)
        {
            this.width = width;
            this.height = height;
            data = new byte[width, height];
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    data[i, j] = 0;
                }
            }
        }

        /// <summary>
        /// Flips the row index. With height 10, input row 0 lands at mask row 9 and input row 9 at
        /// mask row 0.
        /// </summary>
        private void setMask(long i, long j)
        {
            data[i, height - j - 1] = 1;
        }

        /// <summary>
        /// The slice is column-major, so column c, row r sits at c*NRows + r. For example, NRows=4,
        /// c=2, r=1 reads index 9. A cell is marked when the absolute value exceeds 0.001, so tiny
        /// nonzero values count as empty.
        /// </summary>
        public void AddTimeslice(Int32 NCols, Int32 NRows, float[] data)
        {
            for (int r = 0; r < NRows; r++)
            { 
                for (int c = 0; c < NCols; c++)
                {
                    Int32 index = c * NRows + r;
                    if (Math.Abs(data[index]) > 0.001)
                    {
                        setMask(c,r);
                    }
                }
            }
        }
        /// <summary>
        /// data holds NRows runs of Nsamples values each, with row r starting at r*Nsamples. A row
        /// is marked when any later sample differs from its first. For example, [5,5,5] stays
        /// unmarked and [5,5,6] is marked. With Nsamples of 1 nothing is ever marked.
        /// </summary>
        public void AddCol(int ColNr, int NRows, int Nsamples, float[] data)
        {
            for (int r = 0; r < NRows; r++)
            {
                Int32 offset = r * Nsamples;
                float ped = data[offset];
                bool liveTrace = false;
                for (int s = 1; s < Nsamples; s++)
                {
                    if (data[offset + s] != ped)
                    {
                        liveTrace = true;
                        break;
                    }
                }
                if (liveTrace)
                {
                    setMask(ColNr,r);
                }
            }
        }
        /// <summary>
        /// Writes the mask to a temporary in-memory raster and polygonizes it. It keeps the first
        /// polygon with gridcode 1, rescales its vertices to the unit square, and maps them into
        /// world coordinates in sref. Each tool call blocks on .Result, so the steps run strictly
        /// in order.
        /// </summary>
        public Polygon getPolygon(double origoX, double origoY, double endFirstRowX, double endFirstRowY, double endFirstColX, double endFirstColY, SpatialReference sref)
        {
            // Only two string settings, built from the mask size, and the final true are given.
            // Every other environment setting is left at its default, and the same array is reused
            // for every tool below.
            var gpEnvArgs = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeEnvironmentArray(
                null, null, null, null, null, null, null, "0 0 " + width.ToString() + " " + height.ToString(), null, null,
                null, null, "1 1", null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null,
                null, null, true);

            ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags gpFlags = new ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags();

            bool removeTmpRasters = true;
            string tmpGpPath = "memory";
            string tmpRasterName = "tmpRaster";
            string tmpFeatureName = "tmpFeature";
            // Creates a single-band 8-bit unsigned raster named tmpRaster in the memory workspace.
            var toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath, tmpRasterName, 1, "8_BIT_UNSIGNED", "", 1, "", "NONE", "", "NONE");
            var mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("CreateRasterDataset_management", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;
            // Copies tmpRaster to tmpRaster2 as 8-bit unsigned. The copy is the dataset opened and
            // written below.
            toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath + "\\" + tmpRasterName, tmpGpPath + "\\" + tmpRasterName + "2", "", "NONE", 255, "NONE", "NONE", "8_BIT_UNSIGNED", "NONE", "NONE", "", "NONE", "CURRENT_SLICE", "NO_TRANSPOSE");
            mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("CopyRaster_management", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;

            Geometry sp = null;
            using (RasterConnection cb = new RasterConnection(tmpGpPath, tmpRasterName + "2"))
            {
                // A default raster of tmpRaster2 is resized to w by h with extent (0,0)-(w,h).
                // That gives one map unit per pixel, which the later division by w and h relies
                // on.
                ArcGIS.Core.Data.Raster.Raster raster = cb.rasterDataset.CreateDefaultRaster();
                int w = (int)width; int h = (int)height;

                EnvelopeBuilderEx ebuilder = new EnvelopeBuilderEx((SpatialReference)null);
                ebuilder.SetXYCoords(new Coordinate2D(0, 0), new Coordinate2D(w, h));
                raster.SetExtent(ebuilder.ToGeometry());
                raster.SetWidth(w); raster.SetHeight(h);
                raster.SetPixelType(RasterPixelType.U8);
                PixelBlock pix = raster.CreatePixelBlock(w, h);
                // The whole mask goes into band 0 as a single block written at pixel offset (0,0).
                pix.SetPixelData(0, data);
                raster.Write(0, 0, pix);
                // Saved as tmpRaster3 in the same memory datastore, because RasterToPolygon reads
                // it from there by path.
                raster.SaveAs(tmpRasterName+"3", cb.datastore, "MEM", null);

                // NO_SIMPLIFY keeps the polygon edges on cell boundaries. "Value" is converted
                // into the gridcode field, and MULTIPLE_OUTER_PART groups the parts of each value
                // into one multipart feature.
                toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath + "\\" + tmpRasterName + "3", tmpGpPath + "\\" + tmpFeatureName, "NO_SIMPLIFY", "Value", "MULTIPLE_OUTER_PART");
                mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("RasterToPolygon_conversion", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;
                // Reads the feature class on the QueuedTask and returns the shape of the first row
                // whose gridcode is 1.
                sp = QueuedTask.Run(() => {
                    using (TableConnection tc = new TableConnection(tmpGpPath, tmpFeatureName))
                    {
                        var featureClass = tc.featureClass;
                        var queryFilter = new QueryFilter()
                        {
                            WhereClause = "gridcode=1",
                            SubFields = "*"
                        };

                        using (var rowCursor = featureClass.Search(queryFilter, true))
                        {
                            // No row with gridcode 1 means no cell was marked, so the result is
                            // null and no parts are copied.
                            if (!rowCursor.MoveNext())
                                return null;

                            using (Row row = rowCursor.Current)
                            {
                                Feature feature = row as Feature;
                                sp = feature.GetShape();
                            }
                            return sp;
                        }
                    }
                }).Result;

                // When nothing was found, nparts is 0 and the builder yields an empty polygon in
                // sref.
                var dp = sp as Polygon;
                Int32 nparts = dp == null ? 0 : dp.PartCount;
                PolygonBuilderEx pBuilder = new PolygonBuilderEx(sref);
                pBuilder.HasZ = true;
                pBuilder.HasM = true;
                // The transform sends unit coordinates to world space: (0,0) maps to the origin,
                // (1,0) to endFirstRow, and (0,1) to endFirstCol.
                LivetraceCalculator.worldTransform wtrans = new LivetraceCalculator.worldTransform(origoX, origoY, endFirstRowX, endFirstRowY, endFirstColX, endFirstColY);
                wtrans.transform(0.0, 0.0);
                wtrans.transform(0.0, 1.0);
                wtrans.transform(1.0, 0.0);
                for (int i = 0; i < nparts; i++)
                {
                    var part = dp.Parts[i];
                    List<Segment> segments = new List<Segment>();                    
                    var num = part.Count;
                    for (int j = 0; j < num; j++)
                    {
                        var seg = part[j];
                        var startPt = seg.StartCoordinate;
                        var endPt = seg.EndCoordinate;
                        // Pixel coordinates are scaled to the unit range. With w=200, x=50 becomes
                        // 0.25, which is a quarter of the way along the row vector from the
                        // origin.
                        double x = (double)startPt.X / w;
                        double y = (double)startPt.Y / h;
                        (var sx, var sy) = wtrans.transform(x,y);
                        x = (double)endPt.X / w;
                        y = (double)endPt.Y / h;
                        (var ex, var ey) = wtrans.transform(x, y);
                        // Each segment is rebuilt as a straight line between its transformed
                        // endpoints, with Z set to 0.
                        var newSeg = LineBuilderEx.CreateLineSegment(new Coordinate3D(sx, sy, 0.0), new Coordinate3D(ex, ey, 0.0));
                        segments.Add(newSeg);
                    }

                    // Each source ring becomes one part of the output polygon. The builder was
                    // created with HasZ and HasM, so the result is Z- and M-aware.
                    pBuilder.Parts.Add(segments);
                }
                sp = pBuilder.ToGeometry();

            }

            // removeTmpRasters is set to true above, so all four temporary datasets are deleted.
            // This happens after the using block has disposed the connection to tmpRaster2.
            if (removeTmpRasters)
            {
                toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath + "\\" + tmpRasterName);
                mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("Delete_management", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;

                toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath + "\\" + tmpRasterName + "2");
                mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("Delete_management", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;

                toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath + "\\" + tmpRasterName + "3");
                mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("Delete_management", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;

                toolParams = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(tmpGpPath + "\\" + tmpFeatureName);
                mddResult = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("Delete_management", toolParams, gpEnvArgs, null, null, gpFlags).Result.ReturnValue;
            }

            // sp now holds the builder's output, so the cast matches.
            return (Polygon)sp;
        }

        /// <summary>
        /// Affine map from unit grid coordinates to world coordinates, defined by an origin and the
        /// ends of the first row and first column.
        /// </summary>
        class worldTransform
        {
            double AX, BX, CX, AY, BY, CY;

            /// <summary>
            /// A holds the row direction vector, B the column direction vector and C the origin.
            /// For example, origo (100,200), endFirstRow (110,200) and endFirstCol (100,180) map
            /// the point (0.5,0.5) to (105,190).
            /// </summary>
            public worldTransform(double origoX, double origoY, double endFirstRowX, double endFirstRowY, double endFirstColX, double endFirstColY)
            {
                AX = endFirstRowX - origoX;
                BX = endFirstColX - origoX;
                CX = origoX;
                AY = endFirstRowY - origoY;
                BY = endFirstColY - origoY;
                CY = origoY;
            }

            public (double, double) transform(double x, double y)
            {
                return (AX * x + BX * y + CX, AY * x + BY * y + CY);
            }
        }
    }

    /// <summary>
    /// Plain property bag describing a raster or raster layer, filled by RasterInfo.
    /// </summary>
    public class RasterProperties
    {
        private bool _isLayer = false;

        public bool isLayer { get { return _isLayer; } set { _isLayer = value;} }            
        public string layerName { get; set; }

        public string parentLayerId { get; set; }
        public string mapLayerId { get; set; }

        public string name { get; set; }

        public bool sourceMissing { get; set; }

        public int bandCount { get; set; }
        public double xmin { get; set; }
        public double xmax { get; set; }
        public double ymin { get; set; }
        public double ymax { get; set; }

        public string pixelType { get; set; }

        public int width { get; set; }
        public int height { get; set; }

        /// <summary>
        /// One entry per band. These stay null unless statistics were requested and a statistics
        /// source returned a result.
        /// </summary>
        public double?[] minimum { get; set; }
        public double?[] maximum { get; set; }
        public double?[] mean { get; set; }
        public double?[] std { get; set; }
        /// <summary>
        /// Spatial reference of the source, captured before any outSR is applied.
        /// </summary>
        public System.Text.Json.Nodes.JsonObject? sourceSpatialReference { get; set; }
    }
    
    public class RasterInfo
    {
        /// <summary>
        /// The source spatial reference is serialized first, so it survives a later
        /// SetSpatialReference. A non-empty outSR JSON is then applied to the raster, and the
        /// extent read below is taken after that change.
        /// </summary>
        public static RasterProperties GetRasterProperties(ArcGIS.Core.Data.Raster.Raster raster, string? outSR = null, bool getStatistics = false)
        {
            RasterProperties rProperties = new RasterProperties();
            rProperties.sourceSpatialReference = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(raster.GetSpatialReference().ToJson());

            if(outSR != null && outSR != "")
            {
                var sr = SpatialReferenceBuilder.FromJson(outSR);
                raster.SetSpatialReference(sr);
            }

            BasicRasterDataset rDataset = raster.GetRasterDataset();

            // Statistics come from the dataset's local file path. GdalUtils is used when it can
            // open the file, and GPUtils otherwise. A null result leaves the statistics arrays
            // null.
            if (getStatistics)
            {
                string path = rDataset.GetPath().LocalPath;
                path = Path.GetFullPath(path);
                RasterStats rasterStatistics;
                if(GdalUtils.CanOpenAsRaster(path))
                    rasterStatistics = GdalUtils.GetRasterStats(path);
                else
                    rasterStatistics = GPUtils.GetRasterStats2(path);
                if (rasterStatistics != null)
                {
                    rProperties.minimum = rasterStatistics.Minimum;
                    rProperties.maximum = rasterStatistics.Maximum;
                    rProperties.mean = rasterStatistics.Mean;
                    rProperties.std = rasterStatistics.Std;
                }
            }

            rProperties.bandCount = raster.GetBandCount();
            // A raster with three bands is reported as having four. All other counts are passed
            // through unchanged.
            if (rProperties.bandCount == 3)
                rProperties.bandCount = 4;
            rProperties.width = raster.GetWidth();
            rProperties.height = raster.GetHeight();
            var extent = raster.GetExtent();
            rProperties.xmin = extent.XMin;
            rProperties.xmax = extent.XMax;
            rProperties.ymin = extent.YMin;
            rProperties.ymax = extent.YMax;
            rProperties.pixelType = raster.GetPixelType().ToString();

            return rProperties;
        }

        /// <summary>
        /// Splits path into folder and file name and opens it on the QueuedTask. A RasterDataset
        /// yields its full raster, and any other dataset kind yields its default raster. The name
        /// comes from the dataset.
        /// </summary>
        public static Task<RasterProperties> GetInfo(string path, string? outSR = null, bool getStatistics = false)
        {
            return QueuedTask.Run(() =>
            {
                using (RasterConnection ci = new RasterConnection(Path.GetDirectoryName(path), Path.GetFileName(path)))
                {
                    ArcGIS.Core.Data.Raster.Raster raster;
                    var rds = ci.rasterDataset as RasterDataset;
                    if (rds != null)
                    {
                        raster = rds.CreateFullRaster();
                    }
                    else
                    {
                        raster = ci.rasterDataset.CreateDefaultRaster();
                    }
                    
                    RasterProperties rInfo = GetRasterProperties(raster, outSR, getStatistics);
                    rInfo.name= ci.rasterDataset.GetName();

                    return rInfo;
                }
            });
        }

        /// <summary>
        /// Returns null for layers that are neither mosaic nor raster layers. A layer with no
        /// raster still returns properties, with only the layer fields filled and sourceMissing set
        /// to true.
        /// </summary>
        public static Task<RasterProperties?> GetInfo(Layer layer, string? outSR = null, bool getStatistics = false)
        {
            return QueuedTask.Run(() =>
            {
                ArcGIS.Core.Data.Raster.Raster? raster = null;
                string nameVar = "";
                RasterProperties rInfo;

                if (layer is ArcGIS.Desktop.Mapping.MosaicLayer)
                {
                    var ml = layer as ArcGIS.Desktop.Mapping.MosaicLayer;
                    // For a mosaic layer the raster comes from its image layer.
                    raster = (ml.GetImageLayer() as ArcGIS.Desktop.Mapping.BasicRasterLayer).GetRaster();
                    nameVar = ml.Name;
                }
                else if (layer is RasterLayer)
                {
                    var rl = layer as BasicRasterLayer;
                    // A raster layer whose connection status is BrokenSilent is not asked for its
                    // raster, so it is reported as missing its source.
                    if (rl.ConnectionStatus != ArcGIS.Desktop.Mapping.ConnectionStatus.BrokenSilent)
                        raster = rl.GetRaster();
                    nameVar = rl.Name;
                }
                else
                    return null;

                if (raster != null)
                {
                    rInfo = GetRasterProperties(raster, outSR, getStatistics);
                    rInfo.sourceMissing = false;
                }
                else
                {
                    rInfo = new RasterProperties();
                    rInfo.sourceMissing = true;
                }

                rInfo.isLayer = true;
                rInfo.layerName = layer.Name;
                // parentLayerId is set only when the parent is a GroupLayer. Otherwise it stays
                // null.
                rInfo.mapLayerId = DataServiceInfo.LayerIdFromLayer(layer);
                var parent = layer.Parent;
                if (parent != null)
                {
                    var gLayer = parent as GroupLayer;
                    if (gLayer != null)
                    {
                        string s = DataServiceInfo.LayerIdFromLayer(gLayer);
                        rInfo.parentLayerId = s;
                    }
                }
                // Replaces any dataset-derived name with the layer's own name.
                rInfo.name = nameVar;
                return rInfo;
            });
        }
    }

    /// <summary>
    /// Represents a single item in the current section that can be navigated to (layer or leaf grouping entry).
    /// </summary>
    internal class SearchItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public TocItem? TargetTocItem { get; set; }
        public SearchNavigationKind Kind { get; set; }
        /// <summary>
        /// Name to scroll to in the TOC for leaf groupings (since the layer inside may be hidden by tree parenting).
        /// </summary>
        public string? LeafScrollName { get; set; }
    }

    /// <summary>
    /// Logger provider that forwards logging messages to the MessagePane docking window.
    /// </summary>
    public class DockPaneLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Returns a new logger for every category, so each logger keeps its own backlog of pending
        /// messages.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new DockPaneLogger();
        }

        public void Dispose()
        {
            // Nothing to dispose
        }
    }

    /// <summary>
    /// Logger that forwards log messages to the MessagePane docking window.
    /// </summary>
    internal class DockPaneLogger : ILogger
    {
        /// <summary>
        /// Messages logged while the pane cannot be found. They are held with their timestamp and
        /// level until a later Log call finds the pane.
        /// </summary>
        List<Cyvelio.UI.MessageItem> _message;
        public DockPaneLogger()
        {
            _message = new List<UI.MessageItem>();
        }

        /// <summary>
        /// No scopes are supported, and every log level is accepted.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Looks the pane up by id on every call. If the pane is absent, the message is buffered.
        /// If it is present, the backlog is posted first and then the current message, each to the
        /// UI thread.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            string paneID = "Cyvelio_UI_MessagePane";
            string msg = formatter.Invoke(state,exception);
            var dp = ArcGIS.Desktop.Framework.FrameworkApplication.DockPaneManager.Find(paneID);
            if (dp == null)
            { 
                var message = Cyvelio.UI.MessageItem.Create(DateTime.Now,logLevel,msg);
                _message.Add(message);
            }
            else
            {
                var msgModel = dp as Cyvelio.UI.MessagePaneViewModel;

                if (_message.Count > 0)
                {
                    foreach (var messageItem in _message)
                    {
                        // Each buffered item is posted as its own UI-thread call, in the order it
                        // was logged.
                        GroundModelModule.RunOnUIThread(() => msgModel.AddMessage(messageItem.LogLevelCode,messageItem.Message));
                    }
                    // The backlog is cleared once everything has been posted, so buffered messages
                    // are not sent twice.
                    _message.Clear();
                }

                // The current message is queued after the backlog, which preserves the order of
                // the calls.
                GroundModelModule.RunOnUIThread(() => msgModel.AddMessage(logLevel, msg));
            }
        }
    }
}
