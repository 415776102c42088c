/*
 * Converts vertical values between time in milliseconds and depth in meters or feet through a
 * VelocityModel. It handles single values, value columns, vector geometries, whole feature
 * classes, single-band rasters and 2D seismic VDS volumes. Every path funnels into the
 * depthConvertPoint and depthConvertPoints dispatchers, which map a ConversionType onto the
 * model's depth-to-time or time-to-depth calls with a feet flag. Geometry and raster paths negate
 * z around each call, so stored values are negative downward while the model sees positive ones.
 * The VDS path sizes a common output axis from each trace's converted top and bottom, fills each
 * output sample by converting it back and interpolating the source trace, then writes a new volume
 * with rebuilt SEG-Y headers.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using Cyvelio;
using OpenVDSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Holds only static methods and keeps no state between calls, so any method can be called on its
/// own in any order.
/// </summary>
public class DepthConvertUtils
{
    /// <summary>
    /// Case-insensitive suffix test over the endings in array order; the first ending that matches
    /// wins. It returns the name with that suffix and at most one trailing underscore removed, or
    /// null when nothing matches. For example, "Horizon_Depth_M" with "depth_m" is cut to
    /// "Horizon_" and then to "Horizon".
    /// </summary>
    public static String nameEndingMatch(String name, String[] endings)
    {
        String nameLower = name.ToLower();
        foreach (String ending in endings)
        {
            if (nameLower.EndsWith(ending.ToLower()))
            {
                // The cut is taken from the original name rather than the lowered copy, so the
                // returned prefix keeps the caller's casing.
                String postfix = name.Substring(0,name.Length-ending.Length);
                // Only a single separator is stripped, so "A__depth" yields "A_".
                if (postfix.EndsWith("_"))
                {
                    postfix = postfix.Substring(0, postfix.Length - 1);
                }
                return postfix;
            }
        }
        return null;
    }

    /// <summary>
    /// Splits a file name into base name, unit and extension. Meter endings are tried before feet
    /// and feet before time, and a bare "depth" suffix counts as meters. For example,
    /// "Top_depth_ft.tif" misses every meter ending, matches "depth_ft" and returns ("Top",
    /// DepthFeet, ".tif"). Any directory part is dropped by GetFileNameWithoutExtension.
    /// </summary>
    public static (String, DepthDataDomainAndUnit?, String) parseNameForUnitExtension(String name)
    {
        String nameWithoutExtension = Path.GetFileNameWithoutExtension(name);
        String extension = Path.GetExtension(name);
        String nameWithoutUnit;
        String[] nameEndings = { "depth_m", "depthm", "depth" };
        nameWithoutUnit = nameEndingMatch(nameWithoutExtension, nameEndings);
        if (nameWithoutUnit != null)
        {
            return (nameWithoutUnit, DepthDataDomainAndUnit.DepthMeter, extension);
        }
        nameEndings = new String[] { "depth_ft", "depthft", "depth_feet" };
        nameWithoutUnit = nameEndingMatch(nameWithoutExtension, nameEndings);
        if (nameWithoutUnit != null)
        {
            return (nameWithoutUnit, DepthDataDomainAndUnit.DepthFeet, extension);
        }
        nameEndings = new String[] { "time_ms", "timems", "time" };
        nameWithoutUnit = nameEndingMatch(nameWithoutExtension, nameEndings);
        if (nameWithoutUnit != null)
        {
            return (nameWithoutUnit, DepthDataDomainAndUnit.TimeMilliSecond, extension);
        }

        // No known suffix: the base name comes back unchanged with a null unit, which callers can
        // use to tell that the domain is unknown.
        return (nameWithoutExtension, null, extension);
    }

    /// <summary>
    /// Gives the canonical suffix for a unit. Each suffix is the first ending that
    /// parseNameForUnitExtension tests for that unit, so a name built with it parses back to the
    /// same unit.
    /// </summary>
    public static String unitToNameEnding(DepthDataDomainAndUnit unit)
    {
        switch (unit)
        {
            case DepthDataDomainAndUnit.DepthMeter:
                return "depth_m";
            case DepthDataDomainAndUnit.DepthFeet:
                return "depth_ft";
            case DepthDataDomainAndUnit.TimeMilliSecond:
                return "time_ms";
            default:
                throw new Exception("Unsupported DepthDataDomainAndUnit");
        }
    }

    /// <summary>
    /// Adds the unit suffix with exactly one underscore separator: "Top" and "Top_" both become
    /// "Top_depth_ft" for DepthFeet. An existing unit suffix is not removed first.
    /// </summary>
    public static String appendUnitToName(String name, DepthDataDomainAndUnit unit)
    {
        String unitAppendix = unitToNameEnding(unit);
        //check if name ends with _
        if (name.EndsWith("_"))
        {
            return name + unitAppendix;
        }
        else
        {
            return name + "_" + unitAppendix;
        }
    }

    /// <summary>
    /// Converts one z value at (x, y). The direction comes from the ConversionType, and the bool
    /// passed to the model is true whenever the depth side is in feet. With onlyWaterVelocity the
    /// water-only model calls are used, which take no position or spatial reference. A null result
    /// from the model is passed straight through, and unknown ConversionType values throw.
    /// </summary>
    public static double? depthConvertPoint(ConversionType conversionType, VelocityModel velocityModel, double x, double y, double z, SpatialReference sref, bool onlyWaterVelocity)
    {
        if (onlyWaterVelocity)
        {
            switch (conversionType)
            {
                case ConversionType.DepthMToTimeMs:
                    return velocityModel.depthToTimeInWater(z, false);
                case ConversionType.DepthFtToTimeMs:
                    return velocityModel.depthToTimeInWater(z, true);
                case ConversionType.TimeMsToDepthM:
                    return velocityModel.TimeToDepthInWater(z, false);
                case ConversionType.TimeMsToDepthFt:
                    return velocityModel.TimeToDepthInWater(z, true);
                default:
                    throw new Exception("Unsupported conversionType");
            }
        }
        else
        {
            switch (conversionType)
            {
                case ConversionType.DepthMToTimeMs:
                    return velocityModel.depthToTime(x, y, z, sref, false);
                case ConversionType.DepthFtToTimeMs:
                    return velocityModel.depthToTime(x, y, z, sref, true);
                case ConversionType.TimeMsToDepthM:
                    return velocityModel.timeToDepth(x, y, z, sref, false);
                case ConversionType.TimeMsToDepthFt:
                    return velocityModel.timeToDepth(x, y, z, sref, true);
                default:
                    throw new Exception("Unsupported conversionType");
            }
        }
    }

    /// <summary>
    /// Batch form for many z values along one vertical at (x, y), used by the VDS path to convert
    /// several samples of a trace in one model call. There is no water-only branch here, and the
    /// returned array comes straight from the model.
    /// </summary>
    public static double?[] depthConvertPoints(ConversionType conversionType, VelocityModel velocityModel, double x, double y, double[] z, SpatialReference sref)
    {
        switch (conversionType)
        {
            case ConversionType.DepthMToTimeMs:
                return velocityModel.depthsToTimes(x, y, z, sref, false);
            case ConversionType.DepthFtToTimeMs:
                return velocityModel.depthsToTimes(x, y, z, sref, true);
            case ConversionType.TimeMsToDepthM:
                return velocityModel.timesToDepths(x, y, z, sref, false);
            case ConversionType.TimeMsToDepthFt:
                return velocityModel.timesToDepths(x, y, z, sref, true);
            default:
                throw new Exception("Unsupported conversionType");
        }
    }

    /// <summary>
    /// Reverses the direction while keeping the depth unit, so meters stay meters. The VDS
    /// resampling uses it to map each output sample back onto the input axis.
    /// </summary>
    public static ConversionType oppositeConversionType(ConversionType type)
    {
        switch (type)
        {
            case ConversionType.DepthMToTimeMs:
                return ConversionType.TimeMsToDepthM;
            case ConversionType.DepthFtToTimeMs:
                return ConversionType.TimeMsToDepthFt;
            case ConversionType.TimeMsToDepthM:
                return ConversionType.DepthMToTimeMs;
            case ConversionType.TimeMsToDepthFt:
                return ConversionType.DepthFtToTimeMs;
            default:
                throw new Exception("Unsupported conversionType");
        }
    }

    /// <summary>
    /// Reports which domain a conversion produces. Both depth-to-time types give milliseconds, so
    /// the input depth unit is not recoverable from the result.
    /// </summary>
    public static DepthDataDomainAndUnit outputDepthUnit(ConversionType type)
    {
        switch (type)
        {
            case ConversionType.DepthMToTimeMs:
                return DepthDataDomainAndUnit.TimeMilliSecond;
            case ConversionType.DepthFtToTimeMs:
                return DepthDataDomainAndUnit.TimeMilliSecond;
            case ConversionType.TimeMsToDepthM:
                return DepthDataDomainAndUnit.DepthMeter;
            case ConversionType.TimeMsToDepthFt:
                return DepthDataDomainAndUnit.DepthFeet;
            default:
                throw new Exception("Unsupported conversionType");
        }
    }

    /// <summary>
    /// Converts vectors element by element with the full velocity model, keeping x and y. The
    /// output array is index-aligned with the input and holds null where the model gave no value.
    /// Unlike the geometry converters, z is passed without negation.
    /// </summary>
    public static Vector3D?[] depthConvertPoints(ConversionType conversionType, VelocityModel velocityModel, Vector3D[] input, SpatialReference input_sref)
    {
        // Nullable elements let failed points keep their slot instead of shifting later results.
        Vector3D?[] output = new Vector3D?[input.Length];

        for (int index = 0; index < input.Length; index++)
        {
            Vector3D v = input[index];
            double? outputZ = depthConvertPoint(conversionType, velocityModel, v.x, v.y, v.z, input_sref, false);

            if (outputZ != null)
            {
                output[index] = new Vector3D(v.x, v.y, outputZ.Value);
            }
            else
            {
                output[index] = null;
            }
        }

        return output;
    }

    /// <summary>
    /// Builds an empty feature class named newFeatureClassName in the given geodatabase with the
    /// source's shape type, spatial reference, Z/M flags and all ordinary attribute fields. It
    /// returns false when Build reports failure or throws InvalidOperationException; other
    /// exceptions reach the caller.
    /// </summary>
    private static bool CreateNewFeatureClass(Geodatabase geodatabase, string newFeatureClassName, FeatureClassDefinition originalDefinition)
    {
        // Create a copy of the original feature class's shape description
        ShapeDescription shapeDescription = new ShapeDescription(
            originalDefinition.GetShapeType(),
            originalDefinition.GetSpatialReference()
        );

        // Carrying HasZ over matters because depthConvertGeometry hands back geometries without Z
        // unchanged, and converted Z geometries need a Z-enabled target.
        shapeDescription.HasZ = originalDefinition.HasZ();
        shapeDescription.HasM = originalDefinition.HasM();

        //// Create the field descriptions from the existing fields, excluding the shape, object id, length, and area fields
        FieldDescription[] fieldDescriptions = originalDefinition.GetFields()
        .Where(field => field.Name != originalDefinition.GetShapeField() &&
                 field.Name != originalDefinition.GetObjectIDField() &&
                 field.Name != originalDefinition.GetAreaField() &&
                 field.Name != originalDefinition.GetLengthField())
        .Select(field => new FieldDescription(field)).ToArray();

        //// Create the feature class description with the new name, field descriptions, and shape description
        FeatureClassDescription featureClassDescription = new FeatureClassDescription(
            newFeatureClassName,
            fieldDescriptions,
            shapeDescription
        );

        //// Finally, build the schema to create the new feature class
        SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);
        // Create only queues the description; nothing exists in the geodatabase until Build runs.
        schemaBuilder.Create(featureClassDescription);
        try
        {
            return schemaBuilder.Build();
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Path-based entry point. If the target exists, its rows are deleted and its current schema is
    /// reused as-is; otherwise a new class is created from the source definition. Rows are then
    /// converted by the overload below, and any exception becomes (false, message). Because the
    /// target is emptied before conversion starts, a failure partway leaves it holding only the
    /// rows written so far.
    /// </summary>
    public static (bool, string) depthConvertFeatureClass(ConversionType conversionType, VelocityModel velocityModel, string originalFeatureClassGdb, string originalFeatureClassName, string newFeatureClassGdb, string newFeatureClassName, IReadOnlyList<long> selectedObjectIds = null)
    {
        using (var originalFeatureClassConnection = new TableConnection(originalFeatureClassGdb, originalFeatureClassName))
        {
            var originalFeatureClass = originalFeatureClassConnection.featureClass;

            //check if feature class exists
            bool fullOverwrite = false;
            if (FeatureClassUtils.FeatureClassExists(newFeatureClassGdb, newFeatureClassName))
            {
                using (var fc = new TableConnection(newFeatureClassGdb, newFeatureClassName))
                {
                    // An empty QueryFilter matches every row, so the whole existing target is
                    // cleared.
                    fc.featureClass.DeleteRows(new QueryFilter());
                    fullOverwrite = true;
                }
            }

            // Only reached without an existing target, so creation runs at most once per call.
            if(fullOverwrite == false)
            {
                //feature class does not exist, create a new one
                if (CreateNewFeatureClass((Geodatabase)DatabaseUtils.getDataStoreFromPath(newFeatureClassGdb,DatabaseUtils.ConnectionType.FEATURECLASS), newFeatureClassName, originalFeatureClass.GetDefinition())==false)
                {
                    return (false, "Failed to create new feature class");
                }
            }

            // The target is opened in a separate connection after creation so that a freshly built
            // class is visible.
            using (var newFeatureClassConnection = new TableConnection(newFeatureClassGdb, newFeatureClassName))
            {
                
                var newFeatureClass = newFeatureClassConnection.featureClass;
                try
                {
                    depthConvertFeatureClass(conversionType, velocityModel, originalFeatureClass, newFeatureClass, selectedObjectIds);
                }
                catch (Exception e)
                {
                    return (false, "Depth conversion failed. " + e.Message);
                }
            }

            return (true, "");
        }
    }

    /// <summary>
    /// Copies each source feature, or only the listed object IDs, into newFeatureClass with
    /// converted geometry and identical attribute values. A null or empty ID list gives a null
    /// filter, which searches all rows.
    /// </summary>
    public static void depthConvertFeatureClass(ConversionType conversionType, VelocityModel velocityModel, FeatureClass originalFeatureClass, FeatureClass newFeatureClass, IReadOnlyList<long> selectedObjectIds = null)
    {
        var originalDefinition = originalFeatureClass.GetDefinition();

        // The Count check makes an empty list mean all rows rather than none.
        QueryFilter queryFilter = selectedObjectIds != null && selectedObjectIds.Count > 0
            ? new QueryFilter { ObjectIDs = selectedObjectIds }
            : null;

        // Recycling is off, so each Current is a separate Feature that can be disposed on its own
        // in the using block.
        using (var rowCursor = originalFeatureClass.Search(queryFilter, false))
        {
            while (rowCursor.MoveNext())
            {
                using (Feature originalFeature = rowCursor.Current as Feature)
                {
                    var originalShape = originalFeature.GetShape();
                    // The result can be the same geometry when it has no Z, or null when no vertex
                    // converted.
                    var newShape = depthConvertGeometry(conversionType, velocityModel, originalShape);

                    //include only attribute fields, not geometry fields
                    var attributeFields = originalDefinition.GetFields()
                                                            .Where(field => field.Name != originalDefinition.GetShapeField() &&
                                                                            field.Name != originalDefinition.GetObjectIDField() &&
                                                                            field.Name != originalDefinition.GetLengthField() &&
                                                                            field.Name != originalDefinition.GetAreaField())
                                                            .ToList();

                    // The attribute list uses the same exclusions as CreateNewFeatureClass, so
                    // every copied field name exists in a target created there. It is rebuilt for
                    // every row.
                    using (var rowBuffer = newFeatureClass.CreateRowBuffer())
                    {
                        // When conversion gave null, the shape is left unset but the row is still
                        // written with its attributes.
                        if (newShape != null)
                        {
                            // The shape is addressed by the literal field name "Shape", not by the
                            // source definition's shape field name.
                            rowBuffer["Shape"] = newShape;
                        }
                        foreach (var field in attributeFields)
                        {
                            rowBuffer[field.Name] = originalFeature[field.Name];
                        }
                        newFeatureClass.CreateRow(rowBuffer);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Routes a geometry to the converter for its type. Geometries without Z come back as the same
    /// instance, unsupported types throw ArgumentException, and a null from a converter means
    /// nothing inside the geometry converted.
    /// </summary>
    public static ArcGIS.Core.Geometry.Geometry depthConvertGeometry(ConversionType conversionType, VelocityModel velocityModel, ArcGIS.Core.Geometry.Geometry geometry)
    {
        //only Point, MultiPoint, Polyline , Polygon, and GeometryBag are supported
        if (geometry.HasZ == false)
        {
            return geometry;
        }

        // The GeometryType value picks the converter, and the as-casts below rely on it matching
        // the runtime type.
        var geometryType = geometry.GeometryType;

        switch (geometryType)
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
                return depthConvertGeometryBag(conversionType, velocityModel, geometry as GeometryBag);
            default:
                throw new ArgumentException("Geometry type not supported: " + geometryType.ToString());
        }
    }

    private static MapPoint depthConvertPoint(ConversionType conversionType, VelocityModel velocityModel, MapPoint geometry)
    {
        //depth is expected to be the lower reflector, meaning negative depth = deeper underground
        //for simplicity, take negative z and use the math library
        if (geometry.HasZ == false)
        {
            return geometry;
        }
        // Example: a vertex at z = -1500 is sent to the model as 1500; if the model returns 1200,
        // the rebuilt point gets z = -1200. The full velocity model is always used here, never
        // water-only.
        var v = depthConvertPoint(conversionType, velocityModel, geometry.X, geometry.Y, -geometry.Z, geometry.SpatialReference, false);
        if (v == null)
        {
            return null;
        }
        // X, Y and the spatial reference are kept; only z changes.
        return MapPointBuilderEx.CreateMapPoint(geometry.X, geometry.Y, -v.Value, geometry.SpatialReference);
    }

    /// <summary>
    /// Converts each point on its own and drops points the model cannot convert, so the output can
    /// have fewer points than the input. It returns null when none survive, which callers treat as
    /// no geometry.
    /// </summary>
    private static Multipoint depthConvertMultipoint(ConversionType conversionType, VelocityModel velocityModel, Multipoint geometry)
    {
        if (geometry.HasZ == false)
        {
            return geometry;
        }
        var outputMultipoint = new MultipointBuilderEx();
        // HasZ must be set before adding points so their z values are kept.
        outputMultipoint.HasZ = true;
        foreach (var point in geometry.Points)
        {
            var v = depthConvertPoint(conversionType, velocityModel, point);
            if (v != null)
            {
                outputMultipoint.AddPoint(v);
            }
        }
        if(outputMultipoint.IsEmpty)
        {
            return null;
        }
        return outputMultipoint.ToGeometry();
    }

    /// <summary>
    /// Rebuilds each part segment by segment from converted start and end points, so curved
    /// segments come out as straight lines between their endpoints. A segment is skipped when
    /// either endpoint fails. Vertices shared by neighbouring segments are converted once for each
    /// segment.
    /// </summary>
    private static Polyline depthConvertPolyline(ConversionType conversionType, VelocityModel velocityModel, Polyline geometry)
    {
        if (geometry.HasZ == false)
        {
            return geometry;
        }
        var outputPolyline = new PolylineBuilderEx();
        outputPolyline.HasZ = true;
        foreach (var linePart in geometry.Parts)
        {
            // The first kept segment of each input part opens a new output part; later kept
            // segments are appended to it.
            bool first = true;
            foreach (var pointIn in linePart)
            {
                var startPointIn = pointIn.StartPoint;
                var endPointIn = pointIn.EndPoint;

                var startPointOut = depthConvertPoint(conversionType, velocityModel, startPointIn);
                var endPointOut = depthConvertPoint(conversionType, velocityModel, endPointIn);

                if (startPointOut != null && endPointOut != null)
                {
                    outputPolyline.AddSegment(LineBuilderEx.CreateLineSegment(startPointOut, endPointOut), first);
                    first = false;
                }
            }
        }
        // Empty means every segment in every part was dropped.
        if (outputPolyline.IsEmpty)
        {
            return null;
        }
        return outputPolyline.ToGeometry();
    }

    /// <summary>
    /// Same segment-wise rebuild as depthConvertPolyline, applied to rings. Segments with an
    /// unconvertible endpoint are left out of the ring, and the result is null when no segment
    /// remains.
    /// </summary>
    private static Polygon depthConvertPolygon(ConversionType conversionType, VelocityModel velocityModel, Polygon geometry)
    {
        if (geometry.HasZ == false)
        {
            return geometry;
        }
        var outputPolygon = new PolygonBuilderEx();
        outputPolygon.HasZ = true;
        foreach (var ring in geometry.Parts)
        {
            // Marks the first kept segment of each ring so the builder starts a new ring there.
            bool first = true;
            foreach (var pointIn in ring)
            {
                var startPointIn = pointIn.StartPoint;
                var endPointIn = pointIn.EndPoint;

                var startPointOut = depthConvertPoint(conversionType, velocityModel, startPointIn);
                var endPointOut = depthConvertPoint(conversionType, velocityModel, endPointIn);

                if (startPointOut != null && endPointOut != null)
                {
                    outputPolygon.AddSegment(LineBuilderEx.CreateLineSegment(startPointOut, endPointOut), first);
                    first = false;
                }
            }
        }
        if (outputPolygon.IsEmpty)
        {
            return null;
        }
        return outputPolygon.ToGeometry();
    }

    /// <summary>
    /// Recurses through depthConvertGeometry for every member, so nested bags and mixed types are
    /// handled. Members without Z are kept unchanged, members that convert to null are dropped, and
    /// an empty result becomes null.
    /// </summary>
    private static GeometryBag depthConvertGeometryBag(ConversionType conversionType, VelocityModel velocityModel, GeometryBag geometry)
    {
        if (geometry.HasZ == false)
        {
            return geometry;
        }
        var outputGeometryBag = new GeometryBagBuilderEx();
        outputGeometryBag.HasZ = true;
        foreach (var geom in geometry.Geometries)
        {
            var convertedGeometry = depthConvertGeometry(conversionType, velocityModel, geom);
            if (convertedGeometry != null)
            {
                outputGeometryBag.AddGeometry(convertedGeometry);
            }
        }
        if (outputGeometryBag.IsEmpty)
        {
            return null;
        }
        return outputGeometryBag.ToGeometry();
    }

    //returns error string and non null if depth conversion fails
    public static (bool, string, string) depthConvertSeismic2DVDS(ConversionType conversionType, string vdsUrl, string vdsConnectionStr, VelocityModel velocityModel, String vdsOutputUrl, String vdsOutputConnectionStr, ArcGIS.Core.Geometry.SpatialReference vdsSpatialReference)
    {
        // The normalized URL and connection string are used for every later open of the source,
        // including the interpolation buffer.
        var (normalizedUrl, normalizedConnStr) = Cyvelio.CloudUtils.BuildVdsUrlAndConnectionString(vdsUrl, vdsConnectionStr);
        vdsUrl = normalizedUrl;
        vdsConnectionStr = normalizedConnStr;

        // using var disposes the source volume when the method returns, on every return path.
        using var vds = new OpenVDSWrapper(vdsUrl, vdsConnectionStr);
        if (vds.IsInvalid())
        {
            return (false, "Failed to open VDS file: " + vdsUrl, null);
        }
        // The trace positions are in the volume's own coordinate system unless the caller gives one.
        if (vdsSpatialReference == null)
        {
            // Without a caller-supplied reference, the volume's CRS WKT is required; an empty or
            // missing one ends the conversion.
            if (string.IsNullOrEmpty(vds.GetCrsWkt()))
            {
                return (false, vdsUrl + " has no coordinate system.", null);
            }
            vdsSpatialReference = SpatialReferenceBuilder.CreateSpatialReference(vds.GetCrsWkt());
        }

        // An unsupported source compression does not stop the run; the message comes back as the
        // third tuple item alongside success.
        string compressionWarning = null;
        if (!vds.IsCompressionMethodSupported())
        {
            compressionWarning = "Source VDS uses '" + vds.GetCompressionMethod() + "' compression which is not supported for writing. The output will use no compression.";
        }

        if (!vds.Is2D())
        {
            return (false, "Only 2D seismic data is supported.", null);
        }

        // The domain comes from the z unit string: "m" or "ft" counts as depth and anything else
        // as time. The checks below reject converting into the domain the data is already in, but
        // the source depth unit is not compared with the conversion's depth unit.
        string sourceZUnit = vds.GetZUnit();
        bool inputIsDepth = sourceZUnit == "m" || sourceZUnit == "ft";

        if (conversionType == ConversionType.TimeMsToDepthM && inputIsDepth)
        {
            return (false, "Cannot convert VDS file. The file is already in depth.", null);
        }
        if (conversionType == ConversionType.TimeMsToDepthFt && inputIsDepth)
        {
            return (false, "Cannot convert VDS file. The file is already in depth.", null);
        }
        if ((conversionType == ConversionType.DepthMToTimeMs || conversionType == ConversionType.DepthFtToTimeMs) && !inputIsDepth)
        {
            return (false, "Cannot convert VDS file. The file is already in time.", null);
        }
        //depth convert vds
        double zMin = vds.GetAxisDescriptor(0).min;
        double zMax = vds.GetAxisDescriptor(0).max;
        // Axis 0 is used as the vertical sample axis and axis 1 as the trace axis; zSpan is the
        // vertical length shared by all traces.
        double zSpan = zMax - zMin;
        int vdsTrCount = vds.GetAxisDescriptor(1).count;
        // A two-element buffer reused for every trace in the first pass: the trace top and bottom.
        double[] zValues = new double[] { zMin, zMax };
        // Positions are interleaved x, y pairs, so half the array length must equal the trace
        // count.
        double[] traceCoords = vds.GetTracePositions();
        double[] vOffsets = vds.GetVerticalOffsets();
        long coordPointCount = traceCoords.Length / 2;
        if (vdsTrCount != coordPointCount)
        {
            return (false, "Invalid 2D seismic file. The number of traces in VDS (" + vdsTrCount + ") does not match number of coordinates. (" + coordPointCount + ")", null);
        }

        // A null flag array lets every trace through; otherwise a trace is used only when its flag
        // byte is non-zero.
        byte[] traceFlags2D = vds.GetAllTraceFlags();

        // Set only when both the top and bottom of a trace convert.
        bool[] traceHasData2D = new bool[coordPointCount]; // trace has a valid depth-converted value in at least one direction
        double minConvertedZ2D = Double.PositiveInfinity;
        double maxConvertedZRange2D = 0;

        // First pass: only the two ends of each trace are converted. This finds the smallest
        // converted top and the largest converted thickness, which fix the output sample interval.
        // For example, a trace with offset 100 and span 2000 converts 100 and 2100.
        for (int ti = 0; ti < coordPointCount; ti++)
        {
            if (traceFlags2D == null || traceFlags2D[ti] != 0)
            {
                double tx = traceCoords[ti * 2];
                double ty = traceCoords[ti * 2 + 1];
                double voffset = vOffsets[ti];
                zValues[0] = voffset;
                zValues[1] = voffset + zSpan;
                double?[] outputZs = depthConvertPoints(conversionType, velocityModel, tx, ty, zValues, vdsSpatialReference);

                if (outputZs[0] != null && outputZs[1] != null)
                {
                    minConvertedZ2D = Math.Min(minConvertedZ2D, outputZs[0].Value);
                    maxConvertedZRange2D = Math.Max(maxConvertedZRange2D, outputZs[1].Value - outputZs[0].Value);
                    traceHasData2D[ti] = true;
                }
            }
        }

        // No trace produced both ends, so nothing lies inside the model.
        if (minConvertedZ2D == Double.PositiveInfinity)
        {
            return (false, "Cannot convert VDS file. The VDS file is outside definition area of the velocity model", null);
        }
        minConvertedZ2D = Math.Floor(minConvertedZ2D);
        int vdsSampleCount = vds.GetAxisDescriptor(0).count;
        // Keeps the input sample count and stretches the interval so the thickest converted trace
        // fits, rounded to three decimals. Example: 1001 samples and a largest range of 2500.4
        // give 2500.4 / 1000 = 2.5004, rounded to 2.5. A single-sample volume gets 0.
        double convert_z_inc = vdsSampleCount > 1
            ? Math.Round(maxConvertedZRange2D / (vdsSampleCount - 1) * 1000.0) / 1000.0
            : 0;

        // Only traces flagged in the first pass are written, so the output can have fewer traces
        // than the input.
        int validTracesTotal = traceHasData2D.Count(v => v);

        // Reads the source volume for interpolation; it is addressed by source trace index and a
        // fractional sample position.
        var outputRaster = new VDS2DRasterBuffer(vdsUrl, vdsConnectionStr);

        var outputDepthUnit = DepthConvertUtils.outputDepthUnit(conversionType);
        // Unit label stored on the new vertical axis.
        string vdsOutputUnit = outputDepthUnit == DepthDataDomainAndUnit.DepthFeet ? "ft" :
                               outputDepthUnit == DepthDataDomainAndUnit.DepthMeter ? "m" : "ms";
        //read seg-y headers
        byte[] segyHeaders = vds.GetAllSegyTraceHeaders();

        //collect per-valid-trace attributes for the output SEG-Y headers
        bool anyEnsembleNumber = false;
        // The per-trace arrays are indexed by output trace position: the counter below advances
        // only for kept traces, matching the order used for positions and samples.
        bool anyShotPoint = false;
        int[] dstarts = new int[validTracesTotal];
        int[] fcodes = new int[validTracesTotal];
        short[] fscales = new short[validTracesTotal];
        if (segyHeaders != null)
        {
            byte[] tempHdr = new byte[Segy.TraceHeaderSize];
            int dstart = 0;
            for (int i = 0; i < coordPointCount; i++)
            {
                if (!traceHasData2D[i]) continue;
                // Each header is copied into its own buffer so that field byte locations are read
                // relative to one trace header.
                Array.Copy(segyHeaders, i * Segy.TraceHeaderSize, tempHdr, 0, Segy.TraceHeaderSize);
                dstarts[dstart] = vds.ReadField(tempHdr, Cyvelio.Segy.TraceHeaderFields.EnsembleNumber.ByteLocation, (int)Cyvelio.Segy.TraceHeaderFields.EnsembleNumber.FieldWidth);
                fcodes[dstart] = vds.ReadField(tempHdr, Cyvelio.Segy.TraceHeaderFields.EnergySourcePointNumber.ByteLocation, (int)Cyvelio.Segy.TraceHeaderFields.EnergySourcePointNumber.FieldWidth);
                fscales[dstart] = (short)vds.ReadField(tempHdr, Cyvelio.Segy.TraceHeaderFields.ShotpointScalar.ByteLocation, (int)Cyvelio.Segy.TraceHeaderFields.ShotpointScalar.FieldWidth);
                // These flags decide whether source numbering is trusted and whether shot point
                // fields are written at all.
                if (dstarts[dstart] != 0) anyEnsembleNumber = true;
                if (fcodes[dstart] != 0) anyShotPoint = true;
                dstart++;
            }
        }
        // Also taken when the volume has no SEG-Y headers, giving ensemble numbers 1..n in output
        // order.
        if (!anyEnsembleNumber)
        {
            for (int i = 0; i < validTracesTotal; i++) dstarts[i] = i + 1;
        }

        // Build output trace flags: all valid
        double[] newVertOffsets = new double[validTracesTotal];
        // Every output trace is marked live, since failed traces were already removed.
        byte[] newTraceFlags = new byte[validTracesTotal];
        for (int i = 0; i < validTracesTotal; i++) newTraceFlags[i] = 1;

        // Build output trace positions (valid only)
        double[] newTracePositions = new double[validTracesTotal * 2];
        // Compacts positions to kept traces, in the same order as the other per-trace arrays.
        int tp = 0;
        for (int ti = 0; ti < coordPointCount; ti++)
        {
            if (traceHasData2D[ti])
            {
                newTracePositions[tp * 2] = traceCoords[ti * 2];
                newTracePositions[tp * 2 + 1] = traceCoords[ti * 2 + 1];
                tp++;
            }
        }

        // Spacing between input samples. Example: zMin 0, zMax 4000 and 1001 samples give 4 per
        // sample.
        double rangeIncrement2D = (zMax - zMin) / (vdsSampleCount - 1);
        // Laid out as [sample, output trace] and filled column by column.
        float[,] data = new float[(uint)vdsSampleCount, (uint)validTracesTotal];

        int validCounter = 0;
        for (int i = 0; i < coordPointCount; i++)
        {
            if (!traceHasData2D[i])
            {
                continue;
            }

            double[] allZValues = new double[vdsSampleCount];
            double tx = traceCoords[i * 2];
            double ty = traceCoords[i * 2 + 1];
            double voffset = vOffsets[i];

            //calc first depth/time, and then output is in fixed increments from that point
            //that enables storing whole trace simomultaneously
            double? firstDepth = depthConvertPoint(conversionType, velocityModel, tx, ty, voffset, vdsSpatialReference, false);
            // The column stays all zeros with offset 0, and the counter still advances so later
            // traces stay aligned with their positions and headers.
            if (firstDepth == null)
            {
                //outside velocity model. 
                validCounter++;
                continue;
            }
            // Floored to a whole unit and stored as this trace's own vertical offset, so traces
            // can start at different depths or times.
            double convertedFirstDepth = Math.Floor(firstDepth.Value);
            newVertOffsets[validCounter] = convertedFirstDepth;

            //calculate rest of the depths using 'reverse approach'
            for (int index = 0; index < vdsSampleCount; index++)
            {
                // Output samples are evenly spaced from the floored top. Example: top 812.6
                // becomes 812, and with interval 2.5 the samples are 812, 814.5, 817 and so on.
                allZValues[index] = convertedFirstDepth + convert_z_inc * index;
            }
            // Converting back with the opposite type gives each output sample's position in the
            // input domain, so the whole trace is resampled in one model call.
            double?[] allOutputZValues = depthConvertPoints(oppositeConversionType(conversionType), velocityModel, tx, ty, allZValues, vdsSpatialReference);
            for (int index = 0; index < vdsSampleCount; index++)
            {
                var outputZ = allOutputZValues[index];
                // Samples outside the model or outside the interpolation range are written as 0.
                double newValue = 0;
                if (outputZ != null)
                {
                    // Fractional input sample index. Example: a back-converted value 1210 with
                    // offset 100 and spacing 4 gives 277.5, between samples 277 and 278. The
                    // source trace index i is used, not the compacted output index.
                    double vdsPos = (outputZ.Value - voffset) / rangeIncrement2D;
                    var interpolatedVal = outputRaster.getCubicInterpolatedColumn(i, vdsPos);
                    if (interpolatedVal != null)
                    {
                        newValue = interpolatedVal.Value;
                    }
                }
                data[index, validCounter] = (float)newValue;
            }

            validCounter++;
        }
        // The output axis is anchored at the first kept trace's offset with the new interval; the
        // per-trace offsets set later describe where each trace actually starts.
        zMin = newVertOffsets[0];
        zMax = zMin + convert_z_inc * (vdsSampleCount - 1);

        //calculate raster value range
        int N = vdsSampleCount * validTracesTotal;
        // Every output sample is copied into a flat array so the value range can be taken from
        // sorted order.
        float[] flatValues = new float[N];

        int k = 0;
        for (int i = 0; i < vdsSampleCount; i++)
        {
            for (int j = 0; j < validTracesTotal; j++)
            {
                flatValues[k++] = data[i, j];
            }
        }

        // 2. Sort the array
        Array.Sort(flatValues);

        // 3. Calculate integer indices for cutting off
        int plo = (int)(0.0025 * N) + 1;
        // Trims about 0.25% from each tail. Example: N = 1,000,000 gives plo = 2501, so minVal =
        // flatValues[2500] and maxVal = flatValues[997499]. For N below 400, plo is 1 and the true
        // extremes are used.
        float minVal = flatValues[plo - 1];
        float maxVal = flatValues[N - plo];

        // 4. Safety check
        if (minVal == maxVal)
        {
            // Widens a constant result so the stored value range never has zero width.
            maxVal = minVal + 1;
        }

        // Only a local output file is removed beforehand; other outputs are left for the clone
        // call to handle.
        if (CloudUtils.IsLocalFileSystem(vdsOutputUrl) && File.Exists(vdsOutputUrl))
        {
            File.Delete(vdsOutputUrl);
        }
        // The new volume copies the source but gets the converted z range and unit, the kept trace
        // count, a trace axis running from the first to the last ensemble number, and the clipped
        // value range.
        var output = vds.CloneToNewVdsWithNewZaxisAndTraceCount(vdsOutputUrl, vdsOutputConnectionStr, (float)zMin, (float)zMax, vdsOutputUnit, validTracesTotal, (float)dstarts[0], (float)dstarts[validTracesTotal - 1], minVal, maxVal);
        if (output.IsInvalid())
        {
            return (false, "Was not able to create a new vds file", null);
        }

        var newAxis2 = output.GetAxisDescriptor(1);
        // The whole sample array is written at origin (0, 0, 0) in one call.
        var result2 = output.write2DDataValues(0, 0, 0, data);

        // Offsets, flags and headers are set after the data, each holding one entry per output
        // trace.
        output.SetVerticalOffsets(newVertOffsets);

        output.SetTraceFlags(newTraceFlags);

        // Write SEG-Y trace headers
        byte[] newSegyHeaders = BuildSegyTraceHeaders(
            validTracesTotal, vdsSampleCount, newTracePositions,
            newVertOffsets, convert_z_inc, vdsSpatialReference, newTraceFlags, dstarts,
            anyShotPoint, fcodes, fscales);
        // Trace headers are rebuilt from output data rather than copied, because traces were
        // dropped and the sample interval changed.
        output.SetAllSegyTraceHeaders(newSegyHeaders);

        byte[] binaryHeader = vds.GetBinaryHeader();
        if (binaryHeader != null)
        {
            // The interval is scaled by 1000 and clamped to the Int16 range. Example: 2.5 becomes
            // 2500.
            short newSampleInterval = (short)Math.Min(32767.0, Math.Round(convert_z_inc * 1000.0));
            short newNumSamples = (short)Math.Min(32767, vdsSampleCount);
            // Subtracting 3201 turns a SEG-Y file byte position into an offset inside the binary
            // header, which follows the 3200-byte textual header.
            WriteBigEndianInt16(binaryHeader, Cyvelio.Segy.BinaryHeaderFields.SampleInterval.ByteLocation - 3201, newSampleInterval);
            WriteBigEndianInt16(binaryHeader, Cyvelio.Segy.BinaryHeaderFields.NumberOfSamplesPerTrace.ByteLocation - 3201, newNumSamples);
            // Format code 5 is SEG-Y's 4-byte IEEE floating point, matching the float samples
            // written above.
            WriteBigEndianInt16(binaryHeader, Cyvelio.Segy.BinaryHeaderFields.DataSampleFormatCode.ByteLocation - 3201, 5);
            output.SetBinaryHeader(binaryHeader);
        }

        // The output is disposed here, before success is reported.
        output.Dispose();

        return (true, null, compressionWarning);
    }

    /// <summary>
    /// Builds one big-endian SEG-Y trace header per output trace, in output order. Field byte
    /// locations are 1-based, hence the -1 on each offset. Coordinates are stored as integers with
    /// a negative scalar: projected values are multiplied by 100, geographic ones by 1000. Example:
    /// X 512345.678 becomes 51234568 with scalar -100.
    /// </summary>
    private static byte[] BuildSegyTraceHeaders(int ntraces, int nSamples, double[] tracePos, double[] newVertOffsets, double convertedZInc, SpatialReference spatialRef, byte[] outputFlags, int[] ensembleNumbers, bool anyShotPoint, int[] shotPointNumbers, short[] shotPointScalars)
    {
        byte[] outputTraceHeaders = new byte[ntraces * Segy.TraceHeaderSize];
        // A null spatial reference is treated as projected.
        bool isGeographic = spatialRef?.IsGeographic ?? false;

        short coordScalar = isGeographic ? (short)-1000 : (short)-100;
        short coordUnits = isGeographic ? (short)2 : (short)1;

        // Same scaled and clamped interval as the binary header, so both headers agree.
        short newSHI = (short)Math.Min(32767.0, Math.Round(convertedZInc * 1000.0));

        // Delay recording time is written only when some trace has a non-zero offset; the offset
        // is truncated to a short.
        bool vdsHasOffsets = newVertOffsets.Any(v => v != 0.0);

        for (int i = 0; i < ntraces; i++)
        {
            int hOff = i * Segy.TraceHeaderSize;

            double utmX = tracePos[2 * i];
            double utmY = tracePos[2 * i + 1];
            int scaledX = (int)Math.Round(utmX * Math.Abs(coordScalar));
            int scaledY = (int)Math.Round(utmY * Math.Abs(coordScalar));

            // Sequence numbers are 1-based positions among the kept traces.
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.TraceSeqNumberWithinLine.ByteLocation - 1, i + 1);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.TraceSeqNumberWithinFile.ByteLocation - 1, i + 1);
            if (anyShotPoint)
            {
                // Field 7: EnergySourcePointNumber
                WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.EnergySourcePointNumber.ByteLocation - 1, shotPointNumbers[i]);
            }
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.EnsembleNumber.ByteLocation - 1, ensembleNumbers[i]);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.TraceNumberInEnsemble.ByteLocation - 1, 1);
            // Flag 0 maps to code 2 and anything else to 1; all flags are 1 here, so every trace
            // gets code 1.
            WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.TraceIdentificationCode.ByteLocation - 1, outputFlags[i] == 0 ? (short)2 : (short)1);
            WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.CoordinateScalar.ByteLocation - 1, coordScalar);
            // The same scaled position fills source, group and, below, ensemble coordinates, since
            // a 2D trace has one position.
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.SourceXCoordinate.ByteLocation - 1, scaledX);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.SourceYCoordinate.ByteLocation - 1, scaledY);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.GroupXCoordinate.ByteLocation - 1, scaledX);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.GroupYCoordinate.ByteLocation - 1, scaledY);
            WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.CoordinateUnits.ByteLocation - 1, coordUnits);
            if (vdsHasOffsets)
            {
                //! delay recording time = vertical offset
                WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.DelayRecordingTime.ByteLocation - 1, (short)newVertOffsets[i]);
            }
            WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.NumberOfSamplesInThisTrace.ByteLocation - 1, (short)Math.Min(32767, nSamples));
            WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.SampleIntervalForThisTrace.ByteLocation - 1, newSHI);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.EnsembleXCoordinate.ByteLocation - 1, scaledX);
            WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.EnsembleYCoordinate.ByteLocation - 1, scaledY);
            if (anyShotPoint)
            {
                // Field 10: Shotpoint, Field 11: ShotpointScalar
                WriteBigEndianInt32(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.Shotpoint.ByteLocation - 1, shotPointNumbers[i]);
                // The per-trace scalars read from the source headers are written unchanged
                // alongside the shot point numbers.
                WriteBigEndianInt16(outputTraceHeaders, hOff + Cyvelio.Segy.TraceHeaderFields.ShotpointScalar.ByteLocation - 1, shotPointScalars[i]);
            }
        }
        return outputTraceHeaders;
    }

    /// <summary>
    /// Writes most significant byte first, as SEG-Y requires. Example: 0x01020304 becomes bytes 01
    /// 02 03 04. An offset too close to the end of buf throws IndexOutOfRangeException.
    /// </summary>
    private static void WriteBigEndianInt32(byte[] buf, int offset, int value)
    {
        buf[offset] = (byte)((value >> 24) & 0xFF);
        buf[offset + 1] = (byte)((value >> 16) & 0xFF);
        buf[offset + 2] = (byte)((value >> 8) & 0xFF);
        buf[offset + 3] = (byte)(value & 0xFF);
    }

    /// <summary>
    /// Two-byte variant; negative values keep their two's-complement bits, so -100 is written as FF
    /// 9C.
    /// </summary>
    private static void WriteBigEndianInt16(byte[] buf, int offset, short value)
    {
        buf[offset] = (byte)((value >> 8) & 0xFF);
        buf[offset + 1] = (byte)(value & 0xFF);
    }

    /// <summary>
    /// Gives the largest value of a numeric type, used as the nodata value when a raster defines
    /// none. Only the six listed types are handled; others throw NotSupportedException.
    /// </summary>
    public static T GetMaxValue<T>()
    {
        if (typeof(T) == typeof(long))
            return (T)(object)long.MaxValue;
        if (typeof(T) == typeof(int))
            return (T)(object)int.MaxValue;
        if (typeof(T) == typeof(double))
            return (T)(object)double.MaxValue;
        if (typeof(T) == typeof(float))
            return (T)(object)float.MaxValue;
        if (typeof(T) == typeof(short))
            return (T)(object)(short)32767;
        if (typeof(T) == typeof(byte))
            return (T)(object)(byte)255;

        throw new NotSupportedException($"Type {typeof(T)} not supported");
    }


    public static PixelBlock depthConvertBlockType<T>(ConversionType conversionType, VelocityModel velocityModel, Raster rasterIn, Raster rasterOut, int tlcX, int tlcY, int width, int height, bool onlyWaterVelocity)
    {
        //read nodata value
        var noDataValue = rasterIn.GetNoDataValue();  // returns Array
        // The cast requires the returned array to hold exactly T elements; only its first entry is
        // used.
        var noDataTyped = noDataValue != null ? ((T[])noDataValue)[0] : default;
        if (noDataValue == null)
        {
            //set to defaut to large values
            noDataTyped = GetMaxValue<T>();
        }
        // Pixel positions are converted with the input raster's reference, so the model receives
        // coordinates in that system.
        SpatialReference inputSref = rasterIn.GetSpatialReference();
        var noDataValueOut = rasterOut.GetNoDataValue();  // returns Array
        T noDataTypedOut = noDataValueOut != null ? ((T[])noDataValueOut)[0] : default;
        if (noDataValueOut == null)
        {
            //set to defaut to large values
            noDataTypedOut = GetMaxValue<T>();
        }
        // Create output PixelBlock with same dimensions
        var outputBlock = rasterOut.CreatePixelBlock(width, height);
        // Reads a width by height block whose top-left pixel is (tlcX, tlcY), while the output
        // block is shaped for rasterOut.
        var inputBlock = rasterIn.CreatePixelBlock(width, height);
        rasterIn.Read(tlcX, tlcY, inputBlock);

        
            // Get pixel data as 2D array
        var inputPixelData = inputBlock.GetPixelData(0, false) as T[,];
        // Band 0 only; callers check for a single band beforehand.
        var inputMaskArray = inputBlock.GetNoDataMask(0, false) as byte[];
        if (inputPixelData == null)
            return null;

        T[,] outputValues = new T[width, height];

        // The output mask is requested so that every pixel's bit can be set explicitly below.
        var outputMaskArray = outputBlock.GetNoDataMask(0, true) as byte[];

        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                var value = inputPixelData[col, row]; // pixelData is [col, row] for 2D rasters
                // Linear pixel index in row-major order, used for both the input and output masks.
                int index = row * width + col;
                // True when the value differs from the nodata value; a pixel is converted only if
                // its input mask bit is also set.
                bool hasNoDataValue = value != null && value.Equals(noDataTyped) == false;
                bool nodataMaskHasNoDataValue = RasterUtils.GetBitFromMask(inputMaskArray, index);
                if (hasNoDataValue && nodataMaskHasNoDataValue) 
                { 
                    double scale = System.Convert.ToDouble(value);
                    // Compute time/depth conversion for each pixel
                    (double x, double y) = rasterIn.PixelToMap(tlcX + col, tlcY + row);
                    // Pixel values are negated around the model call like geometry z. Example: a
                    // stored -1500 is passed as 1500, and a result of 1200 is stored as -1200.
                    double? dconv = depthConvertPoint(conversionType, velocityModel, x, y, -scale, inputSref, onlyWaterVelocity);
                    if (dconv == null)
                    {
                        outputValues[col, row] = noDataTypedOut;
                        RasterUtils.SetBitInMaskArray(outputMaskArray, index, false);
                    }
                    else
                    {
                        double newScale = -dconv.Value;
                        // For integer pixel types ChangeType rounds to the nearest integer, ties
                        // to even, and throws OverflowException when the result does not fit.
                        outputValues[col, row] = (T)Convert.ChangeType(newScale, typeof(T));
                        RasterUtils.SetBitInMaskArray(outputMaskArray, index, true);
                    }     
                }
                else
                {
                    // Nodata and masked input pixels stay nodata in the output, using the output's
                    // own nodata value.
                    RasterUtils.SetBitInMaskArray(outputMaskArray, index, false);
                    outputValues[col, row] = noDataTypedOut;
                }
            }
        }
        // The caller writes the returned block; nothing is written to rasterOut here.
        outputBlock.SetNoDataMask(0,outputMaskArray);
        outputBlock.SetPixelData(0, outputValues);

        return outputBlock;
    }


    /// <summary>
    /// Picks the element type from the input pixel type. Only F32, F64, S32, S16 and U8 are
    /// handled; any other type returns null, which callers report as a failed conversion.
    /// </summary>
    public static PixelBlock depthConvertBlock(ConversionType conversionType, VelocityModel velocityModel, Raster rasterIn, Raster rasterOut, int tlcX, int tlcY, int width, int height, bool onlyWaterVelocity)
    {
        RasterPixelType rasterPixelType = rasterIn.GetPixelType();
        if(rasterPixelType == RasterPixelType.F32)
        {
            return depthConvertBlockType<float>(conversionType, velocityModel, rasterIn, rasterOut, tlcX, tlcY, width, height, onlyWaterVelocity);
        }
        else if (rasterPixelType == RasterPixelType.F64)
        {
            return depthConvertBlockType<double>(conversionType, velocityModel, rasterIn, rasterOut, tlcX, tlcY, width, height, onlyWaterVelocity);
        }
        else if (rasterPixelType == RasterPixelType.S32)
        {
            return depthConvertBlockType<int>(conversionType, velocityModel, rasterIn, rasterOut, tlcX, tlcY, width, height, onlyWaterVelocity);
        }
        else if (rasterPixelType == RasterPixelType.S16)
        {
            return depthConvertBlockType<short>(conversionType, velocityModel, rasterIn, rasterOut, tlcX, tlcY, width, height, onlyWaterVelocity);
        }
        else if (rasterPixelType == RasterPixelType.U8)
        {
            return depthConvertBlockType<byte>(conversionType, velocityModel, rasterIn, rasterOut, tlcX, tlcY, width, height, onlyWaterVelocity);
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a raster held in the "memory" workspace as one full-size block, using the raster as
    /// both input and output, so its pixels are overwritten in place. It then saves a copy to the
    /// workspace, in the format that RasterUtils.getRasterFormatString picks from the workspace
    /// path.
    /// </summary>
    public static (bool, string) depthConvertRasterInMemory(ConversionType conversionType, VelocityModel velocityModel, string inputRaster, string outputRasterWorkspace, string outputRasterName)
    {
        using (var rasterInConnection = new RasterConnection("memory", inputRaster))
        {
            var rasterIn = rasterInConnection.rasterDataset.CreateDefaultRaster();

            // The block converter reads only band 0, so multi-band input is refused rather than
            // converted partially.
            if (rasterIn.GetBandCount() != 1)
            {
                return (false, "Only rasters with one band are supported for depth conversion");
            }
            int width = rasterIn.GetWidth();
            int height = rasterIn.GetHeight();

            var outputBlock = depthConvertBlock(conversionType, velocityModel, rasterIn, rasterIn, 0, 0, width, height, false);

            if (outputBlock == null)
            {
                return (false, "Depth conversion failed");
            }

            // Write raster back
            rasterIn.Write(0, 0, outputBlock);

            //save the result to different path on disc
            var outputDatastore = DatabaseUtils.getDataStoreFromPath(outputRasterWorkspace, DatabaseUtils.ConnectionType.RASTER);

            // SaveAs runs only after the converted block has been written back, so the saved copy
            // holds converted values.
            string rasterFormat = RasterUtils.getRasterFormatString(outputRasterWorkspace);
            rasterIn.SaveAs(outputRasterName, outputDatastore, rasterFormat);

            outputBlock.Dispose();
            rasterIn.Dispose();

            return (true, "");
        }
    }

    /// <summary>
    /// True when every mask byte is zero, meaning no pixel in band 0 is marked valid; an empty mask
    /// also gives true.
    /// </summary>
    public static bool pixelBlockOnlyNodata(PixelBlock pb)
    {
        var mask = pb.GetNoDataMask(0, false) as byte[];
        foreach(var b in mask)
        {
            if (b != 0)
            {
                return false;
            }    
        }
        return true;
    }

    /// <summary>
    /// Converts the given raster into an existing, editable output raster in 1024 by 1024 tiles.
    /// The input is first given the output's spatial reference, size and extent, so a pixel index
    /// means the same location in both. The first failing tile ends the run with earlier tiles
    /// already written. Both rasters are disposed on success, including the caller's input raster.
    /// </summary>
    public static (bool, string) depthConvertRaster2(ConversionType conversionType, VelocityModel velocityModel, Raster raster, string outputRasterWorkspace, string outputRasterName, bool onlyWaterVelocity)
    {
        using (var rasterOutConnection = new RasterConnection(outputRasterWorkspace, outputRasterName))
        {
            var rasterOut = rasterOutConnection.getRaster();
            

            if (rasterOut.CanEdit() == false)
            {
                return (false, "raster cannot be edited");
            }

            if (raster.GetBandCount() != 1)
            {
                return (false, "Only rasters with one band are supported for depth conversion");
            }

            int width = rasterOut.GetWidth();
            int height = rasterOut.GetHeight();
            Envelope extent = rasterOut.GetExtent();
            SpatialReference sref_out = rasterOut.GetSpatialReference();
            // These setters change the caller's raster object, not just a local copy of its
            // settings.
            raster.SetSpatialReference(sref_out);
            raster.SetWidth(width);
            raster.SetHeight(height);
            raster.SetExtent(extent);
            raster.Refresh();

            int blockWidth = 1024;
            int blockHeight = 1024;


            // Tile counts round up so partial edge tiles are included. Example: width 2500 gives 3
            // columns of 1024, 1024 and 452 pixels.
            int hCount = (int)Math.Ceiling((double)raster.GetWidth() / blockWidth);
            int vCount = (int)Math.Ceiling((double)raster.GetHeight() / blockHeight);

            for (int vi = 0; vi < vCount; vi++)
            {
                for (int hi = 0; hi < hCount; hi++)
                {
                    // Only the last column and row get the leftover size, so no tile reads past
                    // the raster edge.
                    int blockW = hi < hCount - 1 ? blockWidth : raster.GetWidth() - hi * blockWidth;
                    int blockH = vi < vCount - 1 ? blockHeight : raster.GetHeight() - vi * blockHeight;
                    int tlcX = hi * blockWidth;
                    int tlcY = vi * blockHeight;
                    var outputBlock = depthConvertBlock(conversionType, velocityModel, raster, rasterOut, tlcX, tlcY, blockW, blockH, onlyWaterVelocity);

                    if (outputBlock == null)
                    {
                        return (false, "Depth conversion failed");
                    }

                    // Each tile is written and refreshed before the next one is converted.
                    rasterOut.Write(tlcX, tlcY, outputBlock);
                    rasterOut.Refresh();

                    outputBlock.Dispose();
                }
            }

            raster.Dispose();
            rasterOut.Dispose();

            return (true, "");
        }
    }

}
