/*
 * Converts the vertical coordinate of points, vector features, single-band rasters and 2D seismic
 * VDS files between time and depth, querying a VelocityModel at each x,y. For vector features,
 * depthConvertFeatureClass copies every row, and depthConvertGeometry dispatches each shape by
 * type down to depthConvertPoint. For rasters, the entry methods cut the image into pixel blocks,
 * depthConvertBlock picks the element type, and depthConvertBlockType converts each pixel. For
 * VDS, one pass over all traces finds the output z range, an output file is cloned with that axis,
 * and a second pass resamples each trace. Geometry and raster z values are negated before and
 * after each model call, while point arrays and VDS coordinates are passed unchanged.
 */
using System;
using System.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Internal.Layouts.Utilities;
using Cyvelio;

using CyvelioOpenVDSManaged;

namespace Cyvelio
{

    public partial class DepthConvertUtils
    {


        /// <summary>
        /// Output has the same length and order as input: each entry keeps x and y and takes the
        /// converted z, or is null where the model returns no value. Unlike depthConvertPoint, z is
        /// not negated here.
        /// </summary>
        public static Vector3D?[] depthConvertPoints(ConversionType conversionType, VelocityModel velocityModel, Vector3D[] input, SpatialReference input_sref)
        {
            Vector3D?[] res = new Vector3D?[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                Vector3D input_point = input[i];

                // Any conversionType other than DepthToTime takes the timeToDepth branch.
                var p = (conversionType == ConversionType.DepthToTime)
                    ? velocityModel.depthToTime(input_point.x, input_point.y, input_point.z, input_sref)
                    : velocityModel.timeToDepth(input_point.x, input_point.y, input_point.z, input_sref);
                if (p != null)
                {
                    res[i] = new Vector3D(input_point.x, input_point.y, p.Value);
                }
                else
                {
                    res[i] = null;
                }
            }
            return res;
        }

        public static (bool success, string msg) depthConvertFeatureClass(ConversionType conversionType, VelocityModel velocityModel, string originalFeatureClassGdb, string originalFeatureClassName, string newFeatureClassGdb, string newFeatureClassName)
        {
            using (var originalTable = new Cyvelio.TableConnection(originalFeatureClassGdb, originalFeatureClassName))
            {

                var originalFeatureClass = originalTable.featureClass;

                // The new class is created from the original definition, because the copy loop
                // writes each non-system field under the same name.
                var success = CreateNewFeatureClass((Geodatabase)(DatabaseUtils.getDataStoreFromPath(newFeatureClassGdb, Cyvelio.DatabaseUtils.ConnectionType.FEATURECLASS)), newFeatureClassName, originalFeatureClass.GetDefinition());
                if (!success)
                {
                    return (false, "Failed to create new feature class");
                }

                using (var newTable = new Cyvelio.TableConnection(newFeatureClassGdb, newFeatureClassName))
                {
                    var newFeatureClass = newTable.featureClass;
                    // Only the row copy is guarded. An exception is turned into a failure message,
                    // and rows created before it remain in the new feature class.
                    try
                    {
                        depthConvertFeatureClass(conversionType, velocityModel, originalFeatureClass, newFeatureClass);
                    }
                    catch (Exception e)
                    {
                        return (false, "Depth conversion failed. " + e.Message);
                    }

                }
            }
            return (true, "");
        }


        /// <summary>
        /// Streams every feature of the source into the target: the shape is converted, the
        /// remaining attributes are copied, and one new row is created per source feature.
        /// </summary>
        public static void depthConvertFeatureClass(ConversionType conversionType, VelocityModel velocityModel, FeatureClass originalFeatureClass, FeatureClass newFeatureClass)
        {

            FeatureClassDefinition originalDefinition = originalFeatureClass.GetDefinition();

            // Get a cursor to go through all the features in the feature class.
            using (var cursor = originalFeatureClass.Search(null, false))
            {
                while (cursor.MoveNext())
                {
                    using (var feature = cursor.Current as Feature)
                    {
                        var shape = feature.GetShape();
                        //  Convert the shape to depth if it is a supported type
                        var newShape = depthConvertGeometry(conversionType, velocityModel, shape);

                        // Feature raster fields that are not the shape, objectid, length or area
                        var fieldList = originalDefinition.GetFields().Where(field => field.Name != originalDefinition.GetShapeField() && field.Name != originalDefinition.GetObjectIDField() && field.Name != originalDefinition.GetLengthField() && field.Name != originalDefinition.GetAreaField());

                        // Create a row buffer.
                        using (var rowBuffer = newFeatureClass.CreateRowBuffer())
                        {
                            // When conversion yields null, the row is still created, but its shape
                            // is left unset.
                            if (newShape != null) rowBuffer["Shape"] = newShape;
                            foreach (var field in fieldList)
                            {
                                rowBuffer[field.Name] = feature[field.Name];
                            }

                            // Add the row.
                            newFeatureClass.CreateRow(rowBuffer);

                        } // using RowBuffer
                    } // using Feature

                } // while has more rows

            } // using RowCursor
        }



        /// <summary>
        /// Geometries without Z come back unchanged. The typed converters return null when nothing
        /// could be converted, and any type not listed throws ArgumentException.
        /// </summary>
        public static Geometry? depthConvertGeometry(ConversionType conversionType, VelocityModel velocityModel, Geometry geometry)
        {
            if (!geometry.HasZ)
                return geometry;

            switch (geometry.GeometryType)
            {
                case GeometryType.Multipoint:
                    return depthConvertMultipoint(conversionType, velocityModel, geometry as Multipoint);
                case GeometryType.Polyline:
                    return depthConvertPolyline(conversionType, velocityModel, geometry as Polyline);
                case GeometryType.Polygon:
                    return depthConvertPolygon(conversionType, velocityModel, geometry as Polygon);
                case GeometryType.Point:
                    return depthConvertPoint(conversionType, velocityModel, geometry as MapPoint);
                case GeometryType.GeometryBag:
                    // Bag members go back through this dispatcher, so nested bags are handled
                    // recursively.
                    return depthConvertGeometryBag(conversionType, velocityModel, geometry as GeometryBag);
                default:
                    throw new ArgumentException("Geometry type not supported: " + geometry.GeometryType);
            }
        }

        /// <summary>
        /// Z is negated on the way in and on the way out. A Z of -1000 is passed to the model as
        /// 1000, and a result of 800 is stored as -800. Returns null when the model has no value at
        /// this x,y.
        /// </summary>
        private static MapPoint? depthConvertPoint(ConversionType conversionType, VelocityModel velocityModel, MapPoint geometry)
        {
            if (!geometry.HasZ)
                return geometry;
            var newZValue = (conversionType == ConversionType.TimeToDepth)
                     ? velocityModel.timeToDepth(geometry.X, geometry.Y, -geometry.Z, geometry.SpatialReference)
                     : velocityModel.depthToTime(geometry.X, geometry.Y, -geometry.Z, geometry.SpatialReference);
            if (newZValue == null)
                return null;
            var res = MapPointBuilder.CreateMapPoint(geometry.X, geometry.Y, -newZValue.Value, geometry.SpatialReference);
            return res;
        }

        /// <summary>
        /// Points the model cannot convert are dropped rather than failing the whole multipoint; if
        /// none survive, the result is null.
        /// </summary>
        private static Multipoint? depthConvertMultipoint(ConversionType conversionType, VelocityModel velocityModel, Multipoint geometry)
        {
            if (!geometry.HasZ)
                return geometry;

            // The builder starts with a null spatial reference, and HasZ is set so the converted Z
            // values are kept.
            var multipointBuilder = new MultipointBuilder((SpatialReference?)null);
            multipointBuilder.HasZ = true;
            foreach (var point in geometry.Points)
            {
                var newPoint = depthConvertPoint(conversionType, velocityModel, point);
                if (newPoint != null)
                    multipointBuilder.Add(newPoint);
            }

            if (multipointBuilder.IsEmpty)
                return null;
            var res = multipointBuilder.ToGeometry();
            return res;
        }

        /// <summary>
        /// Each segment is rebuilt as a straight line between its two converted endpoints, so a
        /// shared vertex is converted twice, once as an end and once as a start. A segment is kept
        /// only when both endpoints convert, and the first kept segment of each source part opens a
        /// new part in the builder.
        /// </summary>
        private static Polyline? depthConvertPolyline(ConversionType conversionType, VelocityModel velocityModel, Polyline geometry)
        {
            if (!geometry.HasZ)
                return geometry;

            // Its potentially inefficient to add to multipart builders one vertex at a time. 
            // For high performance geometry manipulation, use the low level Geometry API 
            // or, even better, the SimpleGeometry API. 
            var polylineBuilder = new PolylineBuilder((SpatialReference?)null);
            polylineBuilder.HasZ = true;

            // Iterate through each part of the Polyline.
            foreach (var part in geometry.Parts)
            {
                bool firstSegmentInPart = true;

                // Iterate through each segment in the part.
                foreach (var seg in part)
                {
                    MapPoint startPoint = seg.StartPoint;
                    MapPoint endPoint = seg.EndPoint;
                    // Depth convert start and end point

                    var newStartPoint = depthConvertPoint(conversionType, velocityModel, startPoint);
                    var newEndPoint = depthConvertPoint(conversionType, velocityModel, endPoint);

                    if (newStartPoint != null && newEndPoint != null)
                    {
                        polylineBuilder.AddSegment(LineBuilder.CreateLineSegment(newStartPoint, newEndPoint), firstSegmentInPart);
                        firstSegmentInPart = false;
                    }

                }
            }
            // If every segment was dropped, null is returned instead of an empty polyline.
            if (polylineBuilder.IsEmpty)
                return null;
            return polylineBuilder.ToGeometry();
        }

        /// <summary>
        /// Same per-segment rebuild as depthConvertPolyline, applied to polygon rings; a ring with
        /// no convertible segment adds nothing, and an all-empty result gives null.
        /// </summary>
        private static Polygon? depthConvertPolygon(ConversionType conversionType, VelocityModel velocityModel, Polygon geometry)
        {
            if (!geometry.HasZ)
                return geometry;
            // Its potentially inefficient to add to multipart builders one vertex at a time. 
            // For high performance geometry manipulation, use the low level Geometry API or, even
            // better, the SimpleGeometry API. 
            var polygonBuilder = new PolygonBuilder((SpatialReference?)null);
            polygonBuilder.HasZ = true;

            // Iterate through each part of the polygon.
            foreach (var part in geometry.Parts)
            {
                bool firstSegmentInPart = true;

                // Iterate through each segment in the part.
                foreach (var seg in part)
                {
                    MapPoint startPoint = seg.StartPoint;
                    MapPoint endPoint = seg.EndPoint;
                    // Depth convert start and end point

                    var newStartPoint = depthConvertPoint(conversionType, velocityModel, startPoint);
                    var newEndPoint = depthConvertPoint(conversionType, velocityModel, endPoint);

                    if (newStartPoint != null && newEndPoint != null)
                    {
                        polygonBuilder.AddSegment(LineBuilder.CreateLineSegment(newStartPoint, newEndPoint), firstSegmentInPart);
                        firstSegmentInPart = false;
                    }

                }
            }

            if (polygonBuilder.IsEmpty)
                return null;
            return polygonBuilder.ToGeometry();
        }

        /// <summary>
        /// Members without Z are kept unchanged, and members that convert to null are left out; an
        /// empty bag gives null.
        /// </summary>
        private static GeometryBag? depthConvertGeometryBag(ConversionType conversionType, VelocityModel velocityModel, GeometryBag geometry)
        {
            if (!geometry.HasZ)
                return geometry;


            var geometryBagBuilder = new GeometryBagBuilder((SpatialReference?)null);
            geometryBagBuilder.HasZ = true;

            foreach (var geom in geometry.Geometries)
            {
                var newGeom = depthConvertGeometry(conversionType, velocityModel, geom);
                if (newGeom != null)
                    geometryBagBuilder.AddGeometry(newGeom);
            }

            if (geometryBagBuilder.IsEmpty)
                return null;


            return geometryBagBuilder.ToGeometry();
        }


        /// <summary>
        /// Checks run first and each returns a failure message: the file must open, be 2D, and not
        /// already be in the target unit. Axis 0 is the vertical axis and axis 1 the traces. A
        /// first pass over the traces finds the converted z range, the output VDS is cloned with
        /// that axis, and a second pass fills it with resampled values.
        /// </summary>
        public static (bool success, string msg) depthConvertSeismic2DVDS(ConversionType conversionType, string vdsUrl, string vdsConnectionStr, VelocityModel velocityModel, string vdsOutputUrl, string vdsOutputConnectionStr, SpatialReference vdsSpatialReference)
        {
            (vdsUrl, vdsConnectionStr) = Cyvelio.CloudUtils.BuildVdsUrlAndConnectionString(vdsUrl, vdsConnectionStr);

            using var vdsFile = new OpenVDSWrapper(vdsUrl, vdsConnectionStr);
            if (vdsFile.IsInvalid())
            {
                return (false, "Failed to open VDS file: " + vdsUrl);
            }




            if (!vdsFile.Is2D())
            {
                return (false, "Only 2D seismic data is supported.");
            }

            String currentZUnit = vdsFile.GetZUnit();
            // Only the exact strings "m" and "ms" are rejected; any other unit passes this check.
            if (conversionType == ConversionType.TimeToDepth && currentZUnit == "m")
            {
                return (false, "Cannot convert VDS file. The file is already in depth.");
            }

            if (conversionType == ConversionType.DepthToTime && currentZUnit == "ms")
            {
                return (false, "Cannot convert VDS file. The file is already in time.");
            }

            double zMin = vdsFile.GetAxisDescriptor(0).min;
            double zMax = vdsFile.GetAxisDescriptor(0).max;
            // zInterval is the vertical span of every trace. With an axis from 0 to 2000 it is
            // 2000, applied from each trace's own offset.
            double zInterval = zMax - zMin;
            int numberOfTraces = vdsFile.GetAxisDescriptor(1).count;

            // Create 2 points for conversion
            double[] verticalCoordinate = new double[] { zMin, zMax };

            // Check number of coordinates
            double[] positions = vdsFile.GetTracePositions();
            double[] vertical_offsets = vdsFile.GetVerticalOffsets();
            // Positions are interleaved x,y pairs, so 1000 values describe 500 traces.
            long numberOfCoordinates = positions.Length / 2;

            if (numberOfTraces != numberOfCoordinates)
            {
                return (false, "Invalid 2D seismic file. The number of traces in VDS (" + numberOfTraces + ") does not match number of coordinates. (" + numberOfCoordinates + ")");
            }


            // Do deph conversion of min and max values and use this to determine the new z-axis 
            double newZMin = double.PositiveInfinity;
            double newZMax = double.NegativeInfinity;
            // Each trace's top (its offset) and bottom (offset plus zInterval) are converted. The
            // smallest converted top and the largest converted bottom bound the output axis. With
            // offset 100 and interval 2000, the pair sent is 100 and 2100.
            for (int i = 0; i < numberOfCoordinates; i++)
            {
                double inX = positions[2 * i];
                double inY = positions[2 * i + 1];

                double vertical_offset = vertical_offsets[i];
                verticalCoordinate[0] = vertical_offset;
                verticalCoordinate[1] = vertical_offset + zInterval;

                // Depth convert verticalCoordinate
                double?[] progressV = (conversionType == ConversionType.TimeToDepth)
                    ? velocityModel.timesToDepths(inX, inY, verticalCoordinate, vdsSpatialReference)
                    : velocityModel.depthsToTimes(inX, inY, verticalCoordinate, vdsSpatialReference);



                // A top or bottom outside the model simply does not contribute, so only a single
                // convertible trace is needed to set the range.
                if (progressV[0] != null)
                    newZMin = Math.Min(newZMin, progressV[0].Value);
                if (progressV[1] != null)
                    newZMax = Math.Max(newZMax, progressV[1].Value);
            }

            // If no trace top or no trace bottom converted, the new z range cannot be determined.
            if (newZMin == double.PositiveInfinity || newZMax == double.NegativeInfinity)
            {
                return (false, "Cannot convert VDS file. The VDS file is outside definition area of the velocity model");
            }


            // Open input VDS file
            var inputVds = new VDS2DRasterBuffer(vdsUrl, vdsConnectionStr);

            // Create output VDS file

            string newZUnit = (conversionType == ConversionType.TimeToDepth) ? "m" : "ms";
            // The new range is narrowed to float for the cloned axis, and the unit string is
            // switched to the target domain.
            var outputVdsFile = vdsFile.CloneToNewVdsWithNewZaxis(vdsOutputUrl, vdsOutputConnectionStr, (float)newZMin, (float)newZMax, newZUnit);

            if (outputVdsFile.IsInvalid())
            {
                return (false, "Was not able to create a new vds file");
            }


            // write the new vds file
            int outputZCount = outputVdsFile.GetAxisDescriptor(0).count;

            double[] new_vertical_offsets = new double[numberOfTraces];
            // Both steps are the spacing between first and last sample, count - 1 apart. For
            // example, with input 0..2000 ms and 501 input samples, yStep is 4 ms.
            double yStep = (zMax - zMin) / (vdsFile.GetAxisDescriptor(0).count - 1);
            // For example, a new range from 150 to 3150 with 601 output samples gives a step of 5.
            double outputYStep = (newZMax - newZMin) / (outputZCount - 1);
            int columnCount = numberOfTraces;
            // Indexed [sample, trace]. Entries never assigned keep the float default of 0, so a
            // trace whose top cannot be converted stays all zeros.
            float[,] outputVals = new float[outputZCount, columnCount];

            for (int i = 0; i < numberOfCoordinates; i++)
            {
                // Loop through all traces (x and y coordinates)
                double inX = positions[2 * i];
                double inY = positions[2 * i + 1];
                double vertical_offset = vertical_offsets[i];

                // The first vertical coordinate is determined by vertical_offset
                double[] float_output_coordinates = new double[outputZCount];
                // The converted top of the trace becomes both its new vertical offset and the
                // first output coordinate; later samples follow every outputYStep from it. An
                // unconvertible top stores offset 0 and writes no samples.
                double? y0Coord = (conversionType == ConversionType.TimeToDepth) ? velocityModel.timeToDepth(inX, inY, vertical_offset, vdsSpatialReference) : velocityModel.depthToTime(inX, inY, vertical_offset, vdsSpatialReference);
                if (y0Coord == null)
                {
                    new_vertical_offsets[i] = 0;
                }
                else
                {

                    new_vertical_offsets[i] = y0Coord.Value; // Put this into vds attribute
                    for (int j = 0; j < outputZCount; j++)
                    {
                        float_output_coordinates[j] = y0Coord.Value + outputYStep * j;
                    }

                    // Convert from input coordinate to output coordinate 
                    double?[] tmp = (conversionType == ConversionType.TimeToDepth) ? velocityModel.depthsToTimes(inX, inY, float_output_coordinates, vdsSpatialReference) : velocityModel.timesToDepths(inX, inY, float_output_coordinates, vdsSpatialReference);



                    for (int j = 0; j < outputZCount; j++)
                    {
                        var convertedValue = tmp[j];
                        double outputVal = 0;
                        if (convertedValue != null)
                        {
                            // t is a fractional input sample index. For example, a converted value
                            // of 612, an offset of 100 and a yStep of 4 give t = 128. Positions
                            // the model cannot convert, and null interpolation results, both write
                            // 0.
                            double t = (convertedValue.Value - vertical_offsets[i]) / yStep;
                            var p = inputVds.getCubicInterpolatedColumn(i, t);
                            if (p != null)
                                outputVal = p.Value;
                        }
                        outputVals[j, i] = (float)outputVal;
                    }
                }

            }

            // All traces are written in one call from the origin; then the per-trace offsets are
            // stored. The output is disposed here, while vdsFile is disposed by its using
            // declaration when the method returns.
            outputVdsFile.write2DDataValues(0, 0, 0, outputVals);
            outputVdsFile.SetVerticalOffsets(new_vertical_offsets);

            outputVdsFile.Dispose();

            return (true, "");
        }


        // Fint max value for the type T
        public static T GetMaxValue<T>()
        {
            // Supplies the fallback no-data value for rasters that define none, for example 32767
            // for short; any type outside the six listed throws NotSupportedException.
            if (typeof(T) == typeof(long))
            {
                return (T)(object)long.MaxValue;
            }
            else if (typeof(T) == typeof(int))
            {
                return (T)(object)int.MaxValue;
            }
            else if (typeof(T) == typeof(double))
            {
                return (T)(object)double.MaxValue;
            }
            else if (typeof(T) == typeof(float))
            {
                return (T)(object)float.MaxValue;
            }
            else if (typeof(T) == typeof(short))
            {
                return (T)(object)short.MaxValue;
            }
            else if (typeof(T) == typeof(byte))
            {
                return (T)(object)byte.MaxValue;
            }
            else
            {
                throw new NotSupportedException($"Type {typeof(T)} not supported");
            }
        }



        /// <summary>
        /// Reads a width by height block of band 0 starting at pixel (tlcX, tlcY), converts each
        /// valid pixel value in place of band 0, and returns the same pixel block. Values are
        /// negated around the model call, as in depthConvertPoint, and results the model cannot
        /// convert become the no-data value.
        /// </summary>
        public static PixelBlock? depthConvertBlockType<T>(ConversionType conversionType, VelocityModel velocityModel, Raster raster, int tlcX, int tlcY, int width, int height)
        {
            var nodataValue = raster.GetNoDataValue();
            // Only the first element of the raster's no-data array is used; without one, the
            // largest value of T marks no-data.
            T NODATA_VALUE = nodataValue != null ? ((T[])nodataValue)[0] : GetMaxValue<T>();


            var spatialReference = raster.GetSpatialReference();
            var pb = raster.CreatePixelBlock(width, height);
            raster.Read(tlcX, tlcY, pb);


            // The cast gives null when the stored element type is not T, and then the method
            // returns null.
            T[,]? band = pb.GetPixelData(0, false) as T[,];
            if (band == null)
                return null;
            T[,] output = new T[width, height];
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    var value = band[j, i];
                    if (value != null && !value.Equals(NODATA_VALUE)) // Skip nodata values
                    {
                        double doubleValue = Convert.ToDouble(value);
                        // The pixel position is offset by the block corner, so map coordinates
                        // refer to the whole raster, not the block.
                        var (x, y) = raster.PixelToMap(tlcX + j, tlcY + i);
                        var convertedValue = (conversionType == ConversionType.TimeToDepth)
                            ? velocityModel.timeToDepth(x, y, -doubleValue, spatialReference)
                            : velocityModel.depthToTime(x, y, -doubleValue, spatialReference);
                        if (convertedValue == null)
                        {
                            output[j, i] = NODATA_VALUE;
                            continue;
                        }
                        var convertedValue2 = -convertedValue.Value;
                        // For integer types, Convert.ChangeType rounds the double to the nearest
                        // integer and throws OverflowException when the value does not fit T.
                        output[j, i] = (T)Convert.ChangeType(convertedValue2, typeof(T));
                    }
                    else
                    {
                        output[j, i] = NODATA_VALUE;
                    }
                }
            }
            pb.SetPixelData(0, output);
            return pb;
        }


        /// <summary>
        /// Maps the raster pixel type to the element type used for conversion. Any type not listed,
        /// such as U8 or U16, gives null, which the callers report as a failed conversion.
        /// </summary>
        public static PixelBlock? depthConvertBlock(ConversionType conversionType, VelocityModel velocityModel, Raster raster, int tlcX, int tlcY, int width, int height)
        {
            var pixelType = raster.GetPixelType();
            if (pixelType == RasterPixelType.F32)
            {
                return depthConvertBlockType<float>(conversionType, velocityModel, raster, tlcX, tlcY, width, height);
            }
            else if (pixelType == RasterPixelType.F64)
            {
                return depthConvertBlockType<double>(conversionType, velocityModel, raster, tlcX, tlcY, width, height);
            }
            else if (pixelType == RasterPixelType.S32)
            {
                return depthConvertBlockType<int>(conversionType, velocityModel, raster, tlcX, tlcY, width, height);
            }
            else if (pixelType == RasterPixelType.S16)
            {
                return depthConvertBlockType<short>(conversionType, velocityModel, raster, tlcX, tlcY, width, height);
            }
            else if (pixelType == RasterPixelType.S8)
            {
                return depthConvertBlockType<byte>(conversionType, velocityModel, raster, tlcX, tlcY, width, height);
            }
            return null;
        }





        // This function create an in memory copy of the raster, perform depth conversion from depth to ms (switch time and depth if necessary) using the VelocityModel. And then store the resulting raster in in the outputRaster (a Geodatabase path).
        public static (bool success, string msg) depthConvertRasterInMemory(ConversionType conversionType, VelocityModel velocityModel, string inputRaster, string outputRasterWorkspace, string outputRasterName)
        {

            // The whole raster is converted as a single block covering width by height from (0,0).
            // The result is written back into the opened raster before SaveAs stores it under the
            // output name.
            using (var originalRaster = new Cyvelio.RasterConnection("memory", inputRaster))
            {

                var raster = originalRaster.rasterDataset.CreateFullRaster();
                // Only band 0 is converted, so rasters with more bands are rejected up front.
                if (raster.GetBandCount() != 1)
                {
                    return (false, "Only rasters with one band are supported for depth conversion");
                }

                var width = raster.GetWidth();
                var height = raster.GetHeight();


                var pb = depthConvertBlock(conversionType, velocityModel, raster, 0, 0, width, height);
                if (pb == null)
                    return (false, "Depth conversion failed");
                raster.Write(0, 0, pb);
                Datastore outputDatastore = DatabaseUtils.getDataStoreFromPath(outputRasterWorkspace, Cyvelio.DatabaseUtils.ConnectionType.RASTER);

                // The output format string is chosen from the workspace path.
                string rasterFormat = RasterUtils.getRasterFormatString(outputRasterWorkspace);
                raster.SaveAs(outputRasterName, outputDatastore, rasterFormat);
                pb.Dispose();
                raster.Dispose();
                return (true, "");
            }

        }

        /// <summary>
        /// Returns false at the first nonzero byte of band 0's mask, so it is true only for an
        /// all-zero mask, including an empty one.
        /// </summary>
        public static bool pixelBlockOnlyNodata(PixelBlock pb)
        {
            var mask = pb.GetNoDataMask(0, false) as byte[];
            foreach (byte b in mask)
            {
                if (b != 0)
                    return false;
            }
            return true;
        }


        /// <summary>
        /// The input is first copied to the output location, and the copy is then overwritten block
        /// by block with converted values read from the original. The copy happens before the edit
        /// and band checks, so the output file exists even when those checks fail.
        /// </summary>
        public static (bool success, string msg) depthConvertRaster2(ConversionType conversionType, VelocityModel velocityModel, string inputworkspace, string inputRaster, string outputRasterWorkspace, string outputRasterName)
        {

            Cyvelio.RasterUtils.copyRasterFile(inputworkspace, inputRaster, outputRasterWorkspace, outputRasterName);


            using (var originalRaster = new Cyvelio.RasterConnection(inputworkspace, inputRaster))
            {

                var raster = originalRaster.rasterDataset.CreateFullRaster();

                using (var convertedRaster = new Cyvelio.RasterConnection(outputRasterWorkspace, outputRasterName))
                {
                    var outputRaster = convertedRaster.rasterDataset.CreateFullRaster();
                    if (!outputRaster.CanEdit())
                    {
                        return (false, "raster cannot be edited");
                    }

                    if (raster.GetBandCount() != 1)
                    {
                        return (false, "Only rasters with one band are supported for depth conversion");
                    }

                    var blockSize = 128;
                    // Blocks are 128 pixels square, and the last column and row of blocks take
                    // whatever remains. A width of 300 gives three blocks of 128, 128 and 44.
                    var nrBlocksWidth = (int)Math.Ceiling((double)raster.GetWidth() / blockSize);
                    var nrBlocksHeight = (int)Math.Ceiling((double)raster.GetHeight() / blockSize);

                    for (int i = 0; i < nrBlocksHeight; i++)
                    {
                        for (int j = 0; j < nrBlocksWidth; j++)
                        {
                            var w = (j == nrBlocksWidth - 1) ? raster.GetWidth() - j * blockSize : blockSize;
                            var h = (i == nrBlocksHeight - 1) ? raster.GetHeight() - i * blockSize : blockSize;
                            var tlcX = j * blockSize;
                            var tlcY = i * blockSize;
                            // Convert pixel block
                            var pb = depthConvertBlock(conversionType, velocityModel, raster, tlcX, tlcY, w, h);

                            if (pb == null)
                                return (false, "Depth conversion failed");

                            // Create a pixel block for the output raster
                            var pbOut = outputRaster.CreatePixelBlock(pb.GetWidth(), pb.GetHeight());
                            // Conversion reads from the input raster, so its block is copied into
                            // a block created by the output raster before writing.
                            pbOut.CopyFrom(pb);

                            outputRaster.Write(tlcX, tlcY, pbOut);
                            // Refresh is called after every block write, so each converted tile is
                            // applied before the next one is read and written.
                            outputRaster.Refresh();

                            pbOut.Dispose();
                            pb.Dispose();
                        }
                    }


                    raster.Dispose();
                    outputRaster.Dispose();
                    return (true, "");
                }
            }

        }



    }
}
