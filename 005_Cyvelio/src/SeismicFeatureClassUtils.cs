/*
 * Builds attribute dictionaries and geometry for seismic features from volume data readers so they
 * can be written into ArcGIS feature classes. Both 2D lines and 3D cubes share one pattern: a set
 * of statistics, sizes and header values is read from the reader or metadata object into a
 * name-to-value dictionary. A caller then copies entries into a row buffer by field name. For 2D
 * lines, the VDS source is opened once for the attributes and again for the trace positions, which
 * become a Z-enabled polyline in the target class's spatial reference. Textual headers are decoded
 * after guessing their encoding from byte frequencies.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvelio.OpenVds;
using Cyvelio.VolumeReader;
using Cyvelio.Utils;
using System.Text;

namespace Cyvelio
{
    public static class SeismicFeatureClassUtils
    {
        /// <summary>
        /// Registering the code pages provider makes non-ASCII code pages such as the EBCDIC one
        /// resolvable through Encoding.GetEncoding. Repeated registration on every call is
        /// harmless. The whole array is decoded, including any trailing padding.
        /// </summary>
        public static string DecodeTextualHeader(byte[] data, bool isEbcdic = true)
        {
            // Ensure legacy encodings are available
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return (isEbcdic == true ? Encoding.GetEncoding(37) : Encoding.ASCII).GetString(data, 0, data.Length);
        }

        /// <summary>
        /// Guesses the header encoding by counting the space byte of each encoding; space is
        /// usually the most frequent character in a card-image header. Ties, including empty data,
        /// fall to ASCII because the comparison is strict. For example, 40 bytes of 0x40 against 3
        /// bytes of 0x20 gives true.
        /// </summary>
        public static bool IsEbcdic(byte[] data)
        {
            int asciiCount = 0, ebcdicCount = 0;
            foreach (var b in data)
            {
                if (b == 0x20) asciiCount++;   // space
                else if (b == 0x40) ebcdicCount++; // space in EBCDIC
            }
            // pick the encoding with the higher count
            bool usesEbcdic = ebcdicCount > asciiCount;
            return usesEbcdic;
        }

        /// <summary>
        /// The trailing slash must go first, or the last path segment would be empty and the result
        /// would be an empty string. For absolute URIs, LocalPath drops the scheme, host and query,
        /// so only the path's last segment is used. For example, ".../line1.vds/" yields "line1".
        /// </summary>
        public static string GetFileNameWithoutExtension(string pathOrUrl)
        {
            // Remove any trailing slashes
            pathOrUrl = pathOrUrl.TrimEnd('/');

            // If it's a URL, convert it to an absolute path
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out Uri uri))
            {
                pathOrUrl = uri.LocalPath;
            }

            // Path.GetFileNameWithoutExtension will now strip everything after the last dot
            return System.IO.Path.GetFileNameWithoutExtension(pathOrUrl);
        }
        /// <summary>
        /// Fields not present in the feature class are silently skipped, because FindField returns
        /// -1 for them. The VDS source is opened twice: once for attributes and once for geometry.
        /// The shape is set on the created row before Store persists it.
        /// </summary>
        public static void createSeismic2DLineFeatureInFeatureClass(FeatureClass fclass, string Vds, string vdsConnectionString)
        {
            var fields = SeismicFeatureClassUtils.CreateSeismicLineFieldsFromVds(Vds, vdsConnectionString);

            var rowBuffer = fclass.CreateRowBuffer();
            foreach (KeyValuePair<string, object> entry in fields)
            {
                int indFld = rowBuffer.FindField(entry.Key);
                if (indFld != -1)
                    rowBuffer[indFld] = entry.Value;
            }

            var feature = fclass.CreateRow(rowBuffer);

            feature.SetShape(SeismicFeatureClassUtils.CreateSeismicLineGeometryFromVds(Vds, vdsConnectionString, fclass));
            // Store the feature
            feature.Store();
        }

        /// <summary>
        /// Creates a seismic line from a Volume Data Store file.
        /// </summary>
        /// <param name="vdsReader">An initialized OpenVDSReader object</param>
        /// <returns>A dictionary with all the seismic line fields</returns>
        public static Dictionary<string, object> CreateSeismicLineFieldsFromVds(OpenVDSReader vdsReader)
        {
            // Statistics and Histogram are both requested from the reader, so this overload needs
            // an open, initialized reader and leaves its disposal to the caller.
            var stats = vdsReader.Statistics();

            var noInvalidTraces = 0;

            // Trimming the trailing slash normalizes the stored URL. The Uri constructor below
            // throws if the string is not absolute.
            var baseUrl = vdsReader.URL.TrimEnd('/');  // your URL to normalize

            // For a 2D line, Size[0] is the trace count and Size[1] the samples per trace. The
            // standard deviation is the square root of Ssq over Count; for example, Ssq 400 and
            // Count 100 give 2. FileSize is divided by 1024 twice.
            var fields = new Dictionary<string, object>
            {
                { "SchemaVersion", "4" },
                { "Dimension", "2" },
                { "Name", GetFileNameWithoutExtension(vdsReader.InputFileName) },
                { "Droid", Guid.NewGuid().ToString() },
                { "URL", new Uri(baseUrl,UriKind.Absolute) },
                { "SeismicZDomain", vdsReader.ZUnit.ToStringForFeatureClass() },
                { "SeismicZUnit", vdsReader.ZUnitName },
                { "LastModified", DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "SampleInterval", vdsReader.ZInc },
                { "OrigSampleInterval", vdsReader.ZInc },
                { "NoOfSamplesPerTrace", vdsReader.Size[1] },
                { "OrigNoOfSamples", vdsReader.Size[1] },
                { "DelayRecTime", 0 },
                { "OrigSampleMin", stats.MinValue },
                { "OrigSampleMax", stats.MaxValue },
                { "SampleMin", stats.MinValue },
                { "SampleMax", stats.MaxValue },
                { "SampleAvg", stats.Avg },
                { "SampleStdDev", Math.Sqrt( stats.Ssq / stats.Count ) },
                { "NoOfTraces", vdsReader.Size[0] },
                { "NoOfInvalidTraces", noInvalidTraces },
                { "TextualFileHeader", SeismicFeatureClassUtils.DecodeTextualHeader(vdsReader.RawTextualHeader, IsEbcdic(vdsReader.RawTextualHeader)) },
                { "Filesize_MB", vdsReader.FileSize /1024/1024},
                { "SEGYFile", vdsReader.InputFileName },
                {"Histogram", vdsReader.Histogram().HistogramToString()},
                {"DataSampleFormatCode", vdsReader.DataType.ToStringForFeatureClass() },
            };

            var energySourcePointNumbers = vdsReader.EnergySourcePointNumbers;
            // The shot point fields are added only when numbers exist; otherwise those keys are
            // absent and the row buffer leaves those fields untouched.
            if (energySourcePointNumbers.Length > 0)
            {
                fields.Add("SpMin", energySourcePointNumbers.Min());
                fields.Add("SpMax", energySourcePointNumbers.Max());
                // The average spacing is the range divided by the number of gaps, rounded to 2
                // decimals. For example, shot points 101 to 201 over 51 traces give 100 / 50 = 2.
                fields.Add("SpStep", Math.Round((energySourcePointNumbers.Max() - energySourcePointNumbers.Min()) / (double)(energySourcePointNumbers.Length - 1),2));
            }

            return fields;
        }

        public static Dictionary<string, object> CreateSeismicLineFieldsFromVds(string url, string? connectionString)
        {
            // The reader is disposed when the using block exits, after the dictionary has been
            // fully built, so no returned value depends on it staying open.
            using (OpenVDSReader reader = new OpenVDSReader(url, connectionString))
            {
                return CreateSeismicLineFieldsFromVds(reader);
            }
        }
        
        public static List<Coordinate3D> CreateSeismicLineGeometryFromVds(string url, string? connectionString)
        {
            using (OpenVDSReader reader = new OpenVDSReader(url, connectionString))
            {
                // The positions are a flat array of interleaved X and Y pairs. Integer division by
                // 2 ignores any unpaired trailing value. For example, [10, 20, 11, 21] gives two
                // points.
                double[] tracePositions = reader.getTracePositions();
                int pointCount = tracePositions.Length / 2;
                var points = new List<Coordinate3D>(pointCount);

                for (int i = 0; i < pointCount; i++)
                {
                    // Every vertex gets the same Z, the reader's ZStart, so the line is flat at
                    // the first sample depth or time.
                    points.Add(new Coordinate3D(
                        tracePositions[2 * i],
                        tracePositions[2 * i + 1],
                        (double)reader.ZStart
                    ));
                }

                return points;
            }
        }

        public static Polyline CreateSeismicLineGeometryFromVds(string url, string? connectionString, FeatureClass featureClass)
        {
            var points = CreateSeismicLineGeometryFromVds(url, connectionString);
            var definition = featureClass.GetDefinition();
            // The feature class's spatial reference is attached to the coordinates as they are;
            // the points are not projected into it.
            var polyline = PolylineBuilderEx.CreatePolyline(points, definition.GetSpatialReference());
            return polyline;
        }

        public static Dictionary<string, object> CreateSeismicCubeFields(IVolumeMeta volumeMeta)
        {
            var stats = volumeMeta.Statistics();
            // For a cube, Size[0], Size[1] and Size[2] are inline, crossline and sample counts.
            // Corners[0], Corners[2] and Corners[1] are taken as origin, end of first inline and
            // end of first crossline. InlMax is start plus (count − 1) × step; for example, 100 +
            // 50 × 2 = 200.
            var fields = new Dictionary<string, object>
            {
                {"SchemaVersion", "4" },
                {"Dimension", "3" },
                {"Droid", Guid.NewGuid().ToString() },
                {"Name", GetFileNameWithoutExtension(volumeMeta.InputFileName) },
                {"SeismicZDomain", volumeMeta.ZUnit.ToStringForFeatureClass() },
                {"SeismicZUnit", volumeMeta.ZUnitName },
                {"SampleInterval", volumeMeta.ZInc },
                {"OrigSampleInterval", volumeMeta.ZInc },
                {"NoOfSamplesPerTrace", volumeMeta.Size[2] },
                {"OrigNoOfSamples", volumeMeta.Size[2] },
                {"NInl", volumeMeta.Size[0] },
                {"NCrl", volumeMeta.Size[1] },
                {"InlMin", volumeMeta.AnnotationStart[0] },
                {"CrlMin", volumeMeta.AnnotationStart[1] },
                {"InlStep", volumeMeta.AnnotationInc[0] },
                {"CrlStep", volumeMeta.AnnotationInc[1] },
                {"InlMax", volumeMeta.AnnotationStart[0] + (volumeMeta.Size[0]-1) * volumeMeta.AnnotationInc[0]},
                {"CrlMax", volumeMeta.AnnotationStart[1] + (volumeMeta.Size[1]-1) * volumeMeta.AnnotationInc[1]},
                {"DelayRecTime", volumeMeta.ZStart },
                {"OrigSampleMin", stats.MinValue},
                {"OrigSampleMax", stats.MaxValue},
                {"SampleMin", stats.MinValue},
                {"SampleMax", stats.MaxValue},
                {"SampleAvg", stats.Avg},
                {"SampleStdDev", Math.Sqrt( stats.Ssq / stats.Count ) },
                { "originX", volumeMeta.Corners[0][0] },
                { "originY", volumeMeta.Corners[0][1] },
                { "endFirstInlineX", volumeMeta.Corners[2][0] },
                { "endFirstInlineY", volumeMeta.Corners[2][1] },
                { "endFirstCrosslineX", volumeMeta.Corners[1][0] },
                { "endFirstCrosslineY", volumeMeta.Corners[1][1] },
                { "Filesize_MB", volumeMeta.FileSize /1024/1024},
                {"SEGYFile", volumeMeta.InputFileName },
                {"LastModified", DateTime.Now.ToString() },
                {"NoOfTraces", volumeMeta.Size[0]*volumeMeta.Size[1] },
                {"TextualFileHeader", SeismicFeatureClassUtils.DecodeTextualHeader(volumeMeta.RawTextualHeader, IsEbcdic(volumeMeta.RawTextualHeader)) },
                {"Histogram", volumeMeta.Histogram().HistogramToString()},
            };

            double ilStepX = Convert.ToDouble(fields["InlStep"]) * (Convert.ToDouble(fields["endFirstCrosslineX"]) - Convert.ToDouble(fields["originX"])) / (Convert.ToDouble(fields["InlMax"]) - Convert.ToDouble(fields["InlMin"]));
            double ilStepY = Convert.ToDouble(fields["InlStep"]) * (Convert.ToDouble(fields["endFirstCrosslineY"]) - Convert.ToDouble(fields["originY"])) / (Convert.ToDouble(fields["InlMax"]) - Convert.ToDouble(fields["InlMin"]));
            double xlStepX = Convert.ToDouble(fields["CrlStep"]) * (Convert.ToDouble(fields["endFirstInlineX"]) - Convert.ToDouble(fields["originX"])) / (Convert.ToDouble(fields["CrlMax"]) - Convert.ToDouble(fields["CrlMin"]));
            double xlStepY = Convert.ToDouble(fields["CrlStep"]) * (Convert.ToDouble(fields["endFirstInlineY"]) - Convert.ToDouble(fields["originY"])) / (Convert.ToDouble(fields["CrlMax"]) - Convert.ToDouble(fields["CrlMin"]));

            // The interval is the Euclidean length of each step vector; the (20, 0) example gives
            // an InlInterval of 20.
            fields.Add("InlInterval", Math.Sqrt(ilStepX * ilStepX + ilStepY * ilStepY));
            fields.Add("CrlInterval", Math.Sqrt(xlStepX * xlStepX + xlStepY * xlStepY));
            fields.Add("DataSampleFormatCode", volumeMeta.DataType.ToStringForFeatureClass());

            return fields;
        }
    }
}
