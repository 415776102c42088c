/*
 * Reads seismic line and cube descriptions from feature class rows into SeismicInfo objects keyed
 * by object ID, and opens each row's referenced data through OpenVDS, a volume reader or a raster
 * dataset to fill in size, level-of-detail and pixel details. seismicTypeFromURL picks a storage
 * type by path extension or by trying the readers in turn. zUnitScale and getMinMaxFromAttributes
 * turn the stored sample interval into vertical units. SeismicTraceInfo joins the z range,
 * optionally reprojected navigation geometry and per-line trace arrays into one JSON object per
 * row. SeismicUrlUpdatePlan is a result record for a SeismicURL rewrite pass, holding the
 * replacements and the counts of scanned, skipped and cancelled rows.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using Cyvelio.OpenVds;
using Cyvelio.VolumeReader;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    /// <summary>
    /// Describes the combined effect of replacing one SeismicURL path-only part
    /// on every row selected by a runtime-supplied filter.
    /// </summary>
    public sealed class SeismicUrlUpdatePlan
    {
        /// <summary>
        /// Gets the row-specific SeismicURL replacements.
        /// </summary>
        public IReadOnlyList<SeismicUrlUpdate> Updates { get; init; } = Array.Empty<SeismicUrlUpdate>();

        /// <summary>
        /// Gets the number of rows selected by the runtime filter before
        /// row-by-row SeismicURL inspection.
        /// </summary>
        public int ScannedCount { get; init; }

        /// <summary>
        /// Gets the number of rows that will be updated.
        /// </summary>
        public int UpdatedCount => Updates.Count;

        /// <summary>
        /// Gets the number of rows skipped because their SeismicURL is empty or
        /// contains only whitespace.
        /// </summary>
        public int SkippedBlankCount { get; init; }

        /// <summary>
        /// Gets the number of rows skipped because their SeismicURL has no
        /// filename to preserve.
        /// </summary>
        public int SkippedInvalidFilenameCount { get; init; }

        /// <summary>
        /// Gets a value indicating whether the plan was cancelled before
        /// scanning every selected row.
        /// </summary>
        public bool Cancelled { get; init; }

        /// <summary>
        /// Gets the cancellation reason, or an empty string when none is set.
        /// </summary>
        public string CancellationReason { get; init; } = "";

        /// <summary>
        /// Gets the error text, or an empty string when none is set.
        /// </summary>
        public string ErrorMessage { get; init; } = "";
    }

    public class SeismicLineInfoHelper
    {
        /// <summary>
        /// Builds one SeismicInfo per queried feature and fills common fields, then
        /// dimension-specific fields (2 or 3), then storage details from opening the URL. An
        /// unparsable histogram, an Azure URL without Azure support or a malformed URL throws and
        /// ends the whole call with no partial result. Failures to open the data itself are only
        /// logged and leave the row in the result.
        /// </summary>
        [CLSCompliant(false)]
        public static Dictionary<long, SeismicInfo> ReadFromFeatureClass(FeatureClass fclass, List<long> objectIds)
        {
            // One logger is resolved per call and shared by every row's messages.
            var logger = GroundModelCore.Resolve<ILogger>();

            // Check what fields are available, in case of upgrades...
            var fields = fclass.GetDefinition().GetFields();
            // Optional fields are detected by name or alias once, before the loop, so older
            // schemas without them still read.
            bool hasSchemaVersion = fields.Count(f => f.Name == "SchemaVersion" || f.AliasName == "SchemaVersion") > 0;
            bool hasHistogram = fields.Count(f => f.Name == "Histogram" || f.AliasName == "Histogram") > 0;
            bool hasUrl = fields.Count(f => f.Name == "URL" || f.AliasName == "URL") > 0;

            string url = "";

            Dictionary<long, SeismicInfo> ret = new Dictionary<long, SeismicInfo>();
            var features = FeatureClassUtils.FeatureClassQueryFeatures(fclass, null, null, true, objectIds);
            foreach (var feature in features)
            {
                var seismicInfo = new SeismicInfo();

                var oid = feature.GetObjectID();
                var name = feature["Name"].ToString();
                seismicInfo.Name = name;

                int schemaVersion = 0;
                if (hasSchemaVersion)
                {
                    // When the SchemaVersion field is absent the version stays 0, which zUnitScale
                    // treats as an old schema with a fixed millisecond scale.
                    schemaVersion = Convert.ToInt32(feature["SchemaVersion"]);
                }

                // Read by the name "URL" only when hasUrl shows the field exists.
                var urlObj = hasUrl ? feature["URL"] : null;
                // Any dimension other than 2 or 3 skips both specific blocks and also skips
                // opening the data below, so only the common fields are set.
                var dimension = Convert.ToInt32(feature["Dimension"]);

                seismicInfo.DelayRecTime = Convert.ToDouble(feature["DelayRecTime"]);
                seismicInfo.NoOfSamplesPerTrace = Convert.ToInt32(feature["NoOfSamplesPerTrace"]);

                // 2D lines carry trace counts and shotpoint ranges; 3D cubes carry
                // inline/crossline ranges, z range and corner coordinates instead.
                if (dimension == 2)
                {
                    seismicInfo.NumberOfTraces = Convert.ToInt64(feature["NoOfTraces"]);
                    seismicInfo.SpMin = Convert.ToDouble(feature["SpMin"]);
                    seismicInfo.SpMax = Convert.ToDouble(feature["SpMax"]);
                    seismicInfo.SpStep = Convert.ToDouble(feature["SpStep"]);
                }
                else if (dimension == 3)
                {
                    seismicInfo.originalCRS = feature["OriginalCRS"].ToString();
                    seismicInfo.inlineMin = Convert.ToInt64(feature["InlMin"]);
                    seismicInfo.inlineMax = Convert.ToInt64(feature["InlMax"]);
                    seismicInfo.inlineStep = Convert.ToInt64(feature["InlStep"]);
                    // The count covers both ends of the range, e.g. min 100, max 200, step 2 gives
                    // (200 - 100) / 2 + 1 = 51. A zero or null step yields a count of 0 rather
                    // than dividing by zero.
                    seismicInfo.inlineCount = ((seismicInfo.inlineStep is null ? 0L : Math.Abs((long)seismicInfo.inlineStep)) != 0) ?
                        (seismicInfo.inlineMax - seismicInfo.inlineMin) / Math.Abs((long)seismicInfo.inlineStep) + 1 :
                        0L;

                    seismicInfo.crosslineMin = Convert.ToInt64(feature["CrlMin"]);
                    seismicInfo.crosslineMax = Convert.ToInt64(feature["CrlMax"]);
                    seismicInfo.crosslineStep = Convert.ToInt64(feature["CrlStep"]);
                    seismicInfo.crosslineCount = ((seismicInfo.crosslineStep is null ? 0L : Math.Abs((long)seismicInfo.crosslineStep)) != 0) ?
                        (seismicInfo.crosslineMax - seismicInfo.crosslineMin) / Math.Abs((long)seismicInfo.crosslineStep) + 1 :
                        0L;

                    var seismicZUnit = feature["SeismicZUnit"].ToString();
                    var sampleInterval = Convert.ToDouble(feature["SampleInterval"]);

                    // The z span below divides the stored interval by this scale. Example with
                    // schema version 3: DelayRecTime 0, 1001 samples, SampleInterval 4000 gives
                    // zscale 1000 and timesliceMax 0 + 1000 * 4000 / 1000 = 4000.
                    var zscale = zUnitScale(seismicZUnit, schemaVersion);
                    seismicInfo.timesliceMin = seismicInfo.DelayRecTime;
                    seismicInfo.timesliceMax = seismicInfo.DelayRecTime + (seismicInfo.NoOfSamplesPerTrace - 1) * (sampleInterval / zscale);
                    // The step is one sample interval in the same units as the span above. With
                    // the same numbers as above it is 4.
                    seismicInfo.timesliceStep = sampleInterval / zscale;
                    // One time slice exists per sample, so the slice count equals the samples per
                    // trace.
                    seismicInfo.timesliceCount = seismicInfo.NoOfSamplesPerTrace;
                    // The origin and the ends of the first inline and first crossline give three
                    // corners of the cube's footprint.
                    seismicInfo.originX = Convert.ToDouble(feature["OriginX"]);
                    seismicInfo.originY = Convert.ToDouble(feature["OriginY"]);
                    seismicInfo.endFirstInlineX = Convert.ToDouble(feature["EndFirstInlineX"]);
                    seismicInfo.endFirstInlineY = Convert.ToDouble(feature["EndFirstInlineY"]);
                    seismicInfo.endFirstCrosslineX = Convert.ToDouble(feature["EndFirstCrosslineX"]);
                    seismicInfo.endFirstCrosslineY = Convert.ToDouble(feature["EndFirstCrosslineY"]);
                }

                // These fields are read for every row regardless of dimension.
                seismicInfo.SampleMin = Convert.ToDouble(feature["SampleMin"]);
                seismicInfo.SampleMax = Convert.ToDouble(feature["SampleMax"]);
                seismicInfo.SeismicZDomain = feature["SeismicZDomain"].ToString();

                // A null or empty Histogram leaves the histogram unset.
                if (hasHistogram && feature["Histogram"] != null)
                {
                    var histogramStr = feature["Histogram"].ToString();
                    if (histogramStr != "")
                    {
                        try
                        {
                            seismicInfo.histogram = JsonSerializer.Deserialize<JsonArray>(histogramStr);
                        }
                        catch (JsonException ex)
                        {
                            // Only the parser's message is carried into the new exception, not the
                            // original as an inner exception.
                            throw new JsonException($"Failed to parse histogram field as JSON: {ex.Message}");
                        }
                    }
                }

                if (urlObj != null)
                {
                    url = urlObj.ToString();

                    // Azure blob hosts are rejected before any reader is created when Azure
                    // support is off.
                    if (!CloudUtils.AzureSupported())
                    {
                        if (url.Contains("blob.core.windows.net") || url.Contains("blob.storage.azure.net"))
                            throw new Exception("Trying to read Azure url, but Azure is not supported.");
                    }

                    seismicInfo.URL = url;
                    // Mean and standard deviation are read only when the schema has a version
                    // field, by going through the value's string form.
                    if (hasSchemaVersion)
                    {
                        seismicInfo.mean = Convert.ToDouble(feature["SampleAvg"].ToString());
                        seismicInfo.stdDev = Convert.ToDouble(feature["SampleStdDev"].ToString());
                    }

                    if (dimension == 2)
                    {
                        // Creating the Uri is outside any try block, so a malformed or relative
                        // URL throws out of the whole read.
                        Uri urlUri = new Uri(url);
                        // A .vds path (with or without trailing slash) that fails to open is
                        // final; any other path that fails to open as VDS falls through to the
                        // raster reader.
                        bool isVds = urlUri.AbsolutePath.ToLower().EndsWith(".vds") || urlUri.AbsolutePath.ToLower().EndsWith(".vds/");
                        String createError = "";
                        OpenVDSReader? reader = null;
                        try
                        {
                            // File URIs are handed over as local paths, everything else as the
                            // original URL string.
                            if (urlUri.IsFile)
                                reader = new OpenVDSReader(urlUri.LocalPath);
                            else
                                reader = new OpenVDSReader(url);
                        }
                        catch (Exception e)
                        {
                            reader = null;
                            createError = e.Message;
                        }

                        if (isVds && reader == null)
                        {
                            string msg = "Failed to open VDS file: " + url;
                            if (createError.Length > 0)
                            {
                                msg += "\n" + createError;
                            }
                            logger.LogError(msg);
                            seismicInfo.dataFound = false;
                        }
                        else if (reader != null)
                        {
                            seismicInfo.dataFound = true;
                            var size = reader.Size;
                            // Size index 0 is taken as width and index 1 as height.
                            seismicInfo.width = size[0];
                            seismicInfo.height = size[1];
                            seismicInfo.pixeltype = RasterPixelType.FLOAT.ToString();
                            seismicInfo.maxLod = reader.NLods;
                            seismicInfo.storageType = "OpenVDS";
                            // The reader is only needed for its metadata and is released right
                            // after.
                            reader.Dispose();
                        }
                        else
                        {
                            try
                            {
                                // The using declaration disposes the raster reader when the try
                                // block ends, on success or on failure.
                                using var rasterReader = new RasterDatasetRasterReader(url, fclass.GetDatastore());
                                seismicInfo.dataFound = true;

                                var raster = rasterReader.rasterDataset.CreateDefaultRaster();
                                var rasterWidth = raster.GetWidth();
                                var rasterHeight = raster.GetHeight();

                                seismicInfo.width = rasterWidth;
                                seismicInfo.height = rasterHeight;

                                // A no-data string is stored only when the raster defines a
                                // no-data value.
                                if (raster.GetNoDataValue() != null)
                                    seismicInfo.nodatavalue = RasterUtils.noDataStrFromRaster(raster);

                                var rPixelType = raster.GetPixelType();
                                seismicInfo.pixeltype = rPixelType.ToString();
                                seismicInfo.storageType = "Raster";
                            }
                            catch (Exception e)
                            {
                                // The log message combines the raster error with any earlier VDS
                                // open error, so both attempts show in one entry.
                                string msg = "Failed to open: " + url + " Using Raster Dataset Reader";
                                if (e.Message != null && e.Message.Length > 0)
                                {
                                    msg += "\n" + e.Message;
                                }

                                if (createError.Length > 0)
                                {
                                    msg += "\nWhen attempting to read as Vds, this error message was returned: " + createError;
                                }
                                logger.LogError(msg);
                                seismicInfo.dataFound = false;
                            }
                        }
                    }
                    else if (dimension == 3)
                    {
                        // For cubes a failed open only logs a warning; dataFound is not touched
                        // here and no raster fallback is tried.
                        VolumeReader.VolumeReader? reader = null;
                        var createVolumeReaderSucceeded = true;
                        try
                        {
                            reader = VolumeReaderFactory.CreateVolumeReaderFromURL(url);
                        }
                        catch (Exception e)
                        {
                            GroundModelCore.Resolve<ILogger>().LogWarning("Failed to open seismic cube: " + e.Message);
                            createVolumeReaderSucceeded = false;
                        }

                        // The factory may return null without throwing, so both the flag and the
                        // reference are checked.
                        if (createVolumeReaderSucceeded && reader != null)
                        {
                            seismicInfo.dataFound = true;
                            seismicInfo.storageType = "OpenVDS";

                            // Size indices 0, 1 and 2 become width, height and depth.
                            seismicInfo.width = reader.Metadata.Size[0];
                            seismicInfo.height = reader.Metadata.Size[1];
                            seismicInfo.depth = reader.Metadata.Size[2];
                            seismicInfo.maxLod = reader.Metadata.NLods;
                            seismicInfo.pixeltype = RasterPixelType.FLOAT.ToString();
                        }
                    }
                }

                // Success is logged only when a URL was read and some reader opened the data.
                if (url != "" && seismicInfo.dataFound)
                {
                    logger.LogInformation("Data in " + url + " was found and opened OK");
                }
                // Dictionary.Add throws if the query returns the same object ID twice.
                ret.Add(oid, seismicInfo);
            }
            return ret;
        }

        /// <summary>
        /// Returns "ZGY" or "OpenVDS" from the path extension (compared in lower case), otherwise
        /// probes with OpenVDS and then the raster reader. An empty string means neither could open
        /// the URL.
        /// </summary>
        public static string seismicTypeFromURL(FeatureClass fclass, string seismic_data_url)
        {
            Uri urlUri = new Uri(seismic_data_url);
            if (urlUri.AbsolutePath.ToLower().EndsWith(".zgy"))
            {
                return "ZGY";
            }
            else if (urlUri.AbsolutePath.ToLower().EndsWith(".vds") || urlUri.AbsolutePath.ToLower().EndsWith(".vds/"))
            {
                return "OpenVDS";
            }
            else
            {
                // With an unknown extension, a successful VDS open decides the type; the reader is
                // created only as a probe.
                OpenVDSReader? reader = null;
                try
                {
                    if (urlUri.IsFile)
                        reader = new OpenVDSReader(urlUri.LocalPath);
                    else
                        reader = new OpenVDSReader(seismic_data_url);
                }
                catch (Exception)
                {
                    reader = null;
                }

                if (reader != null)
                {
                    reader.Dispose();
                    return "OpenVDS";
                }
                else
                {
                    try
                    {
                        // The raster reader is opened only to prove the URL is a raster dataset
                        // and is disposed at once.
                        using var rasterReader = new RasterDatasetRasterReader(seismic_data_url, fclass.GetDatastore());
                        return "Raster";
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                }
            }
        }

        /// <summary>
        /// Returns the divisor that turns a stored sample interval into milliseconds (time) or
        /// metres (depth). For example, "us" gives 1000, so an interval of 4000 becomes 4 ms. The
        /// unit is lower-cased before the schema check, so a null unit throws even for old schemas.
        /// </summary>
        public static double zUnitScale(string unit, int schemaVersion)
        {
            unit = unit.ToLower();
            // Schema versions below 4 ignore the unit and always use 1000.
            if (schemaVersion < 4)
            {
                return 1000.0;  // Milliseconds
            }
            else
            {
                if (unit == "ms")
                    return 1.0;
                else if (unit == "us")
                    return 1000.0;
                else if (unit == "ns")
                    return 1000000.0;
                else if (unit == "ps")
                    return 1000000000.0;
                else if (unit == "m")
                    return 1.0;
                else if (unit == "cm")
                    return 100.0;
                else if (unit == "mm")
                    return 1000.0;
                else if (unit == "ft")
                    return (1.0 / Ma.METERS_PER_FOOT);
                else if (unit.Length == 0)
                    throw new Exception("Z unit is empty");
                else
                    throw new Exception("Unknown z unit:'" + unit + "'");
            }
        }

        /// <summary>
        /// The connection is disposed only after ReadFromFeatureClass has built its whole
        /// dictionary, so the result does not depend on it staying open.
        /// </summary>
        public static Dictionary<long, SeismicInfo> ReadFromGDBFeatureClass(string gdb, string featureclass, List<long> objectIds)
        {
            using (TableConnection featureClass = new TableConnection(gdb, featureclass))
            {
                return ReadFromFeatureClass(featureClass.featureClass, objectIds);
            }
        }

        /// <summary>
        /// Returns the vertical range as negated values, the bottom of the trace first. Example
        /// with schema 3: DelayRecTime 100, 501 samples, SampleInterval 2000 gives bottom 100 + 500
        /// * 2000 / 1000 = 1100, so (-1100, -100).
        /// </summary>
        public static (double, double) getMinMaxFromAttributes(Feature feature)
        {
            var fields = FeatureClassUtils.getFeatureClassFields(feature.GetTable());

            var hasSchemaVersion = fields.Count(f => f.Name == "SchemaVersion" || f.AliasName == "SchemaVersion") > 0;

            var noOfSamplesPerTrace = Convert.ToInt32(feature[FeatureClassUtils.GetFieldIndexByName(fields, "NoOfSamplesPerTrace")]);
            var delayTimeIndex = FeatureClassUtils.GetFieldIndexByName(fields, "DelayRecTime");
            // A missing DelayRecTime field (index -1) is treated as a delay of 0.
            var delayTime = delayTimeIndex == -1 ? 0.0 : Convert.ToDouble(feature[delayTimeIndex]);
            var sampleInterval = Convert.ToDouble(feature[FeatureClassUtils.GetFieldIndexByName(fields, "SampleInterval")]);

            var schemaVersion = hasSchemaVersion ? Convert.ToInt32(feature[FeatureClassUtils.GetFieldIndexByName(fields, "SchemaVersion")]) : 0;

            // Old schemas always divide the interval by 1000, as in zUnitScale.
            if (schemaVersion < 4)
            {
                var zmin = -(delayTime + (noOfSamplesPerTrace - 1) * sampleInterval / 1000.0);
                var zmax = -delayTime;
                return (zmin, zmax);
            }
            else
            {
                var zdomain = Convert.ToString(feature[FeatureClassUtils.GetFieldIndexByName(fields, "SeismicZDomain")]).ToLower();
                var seismicZUnit = Convert.ToString(feature[FeatureClassUtils.GetFieldIndexByName(fields, "SeismicZUnit")]).ToLower();
                // Time units default to a factor of 1 (milliseconds) when the unit is not us, ns
                // or ps.
                if (zdomain == "time")
                {
                    double factor = 1.0;
                    if (seismicZUnit == "us") factor = 1000.0;
                    else if (seismicZUnit == "ns") factor = 1000000.0;
                    else if (seismicZUnit == "ps") factor = 1000000000.0;

                    var zmin = -(delayTime + (noOfSamplesPerTrace - 1) * sampleInterval / factor);
                    var zmax = -delayTime;
                    return (zmin, zmax);
                }
                else if (zdomain == "depth")
                {
                    double factor = 1.0;
                    if (seismicZUnit == "cm") factor = 100.0;
                    else if (seismicZUnit == "mm") factor = 1000.0;
                    else if (seismicZUnit == "ft") factor = 1 / Ma.METERS_PER_FOOT;

                    var zmin = -(delayTime + (noOfSamplesPerTrace - 1) * sampleInterval / factor);
                    var zmax = -delayTime;
                    return (zmin, zmax);
                }
                else
                {
                    // Any z domain other than time or depth throws, which ends SeismicTraceInfo
                    // for every row.
                    throw new Exception("Failed to get seismic z min/max from attributes.");
                }
            }
        }

        /// <summary>
        /// Produces one JSON object per row holding the z range, the navigation geometry and the
        /// vertical offsets, shotpoints and ensemble numbers read through SeismicLineData. Rows
        /// with an empty URL or an unrecognised storage type are left out of the result.
        /// </summary>
        public static Dictionary<long, JsonObject> SeismicTraceInfo(FeatureClass fclass, List<long> objectIds, SpatialReference? outSR = null)
        {
            ProjectionTransformation? tr = null;
            var inputSR = FeatureClassUtils.getFeatureClassSpatialReference(fclass);
            // A projection is built only when both references are known and differ; otherwise
            // geometry stays in the feature class's reference.
            if (inputSR != null && outSR != null && !outSR.Equals(inputSR))
            {
                tr = ProjectionTransformation.Create(inputSR, outSR);
            }

            Dictionary<long, JsonObject> ret = new Dictionary<long, JsonObject>();
            // The "1=1" filter and "*" field list fetch every attribute of the requested rows.
            var features = FeatureClassUtils.FeatureClassQueryFeatures(fclass, "1=1", new List<string> { "*" }, true, objectIds);
            var fields = FeatureClassUtils.getFeatureClassFields(fclass);
            var urlIdx = FeatureClassUtils.GetFieldIndexByName(fields, "url");
            foreach (var feature in features)
            {
                Geometry geom = feature.GetShape();
                if (tr != null)
                {
                    geom = GeometryEngine.Instance.ProjectEx(geom, tr);
                }
                // The z range is computed before the URL check, so bad z attributes throw even for
                // rows that would be skipped.
                var (zmin, zmax) = getMinMaxFromAttributes(feature);
                var url = Convert.ToString(feature[urlIdx]);
                if (!String.IsNullOrEmpty(url))
                {
                    // The type string from seismicTypeFromURL selects how SeismicLineData reads
                    // the three trace arrays.
                    var seismicType = seismicTypeFromURL(fclass, url);
                    if (!String.IsNullOrEmpty(seismicType))
                    {
                        var verticalOffsets = SeismicLineData.getVerticalOffsets(fclass, url, seismicType);
                        var shotpoints = SeismicLineData.getSeismicShotpoints(fclass, url, seismicType);
                        var ensembleNumbers = SeismicLineData.getEnsembleNumbers(fclass, url, seismicType);
                        var props = new Dictionary<string, object>() {
                            { "zmin", zmin },
                            { "zmax", zmax },
                            { "navigation", JsonSerializer.Deserialize<JsonObject>(geom.ToJson(), (JsonSerializerOptions?)null) },
                            { "verticalOffsets", verticalOffsets },
                            { "shotpoints", shotpoints },
                            { "ensembleNumbers", ensembleNumbers },
                            };

                        // The mixed-type dictionary is serialized to a JSON node and narrowed to
                        // an object keyed by the row's object ID.
                        ret.Add(feature.GetObjectID(), JsonSerializer.SerializeToNode(props).AsObject());
                    }
                }
            }
            return ret;
        }
    }
}
