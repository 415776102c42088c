/*
 * Builds the attribute values and geometry of seismic features for an ArcGIS feature class from
 * seismic volume metadata. For a 2D line, createSeismic2DLineFeatureInFeatureClass gets an
 * attribute dictionary and a polyline from two helpers, each opening its own OpenVDSReader on the
 * same URL, and writes both into one new row. For a 3D cube, CreateSeismicCubeFields builds a
 * similar dictionary from an IVolumeMeta and derives the inline and crossline spacing from the
 * corner coordinates. Both dictionaries hold the textual header, decoded after its encoding is
 * guessed from byte counts.
 */
using System.Collections.Generic;
using System.Text;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using Cyvelio.OpenVds;
using Cyvelio.VolumeReader;
using System.IO;
using System;


namespace Cyvelio
{
    public static class SeismicFeatureClassUtils
    {
        /// <summary>
        /// Decodes the whole byte array with code page 37 when isEbcdic is true and with ASCII
        /// otherwise.
        /// </summary>
        public static string DecodeTextualHeader(byte[] data, bool isEbcdic = true)
        {
            // On .NET Core only a few encodings are built in, so the code-pages provider has to be
            // registered before GetEncoding(37) can resolve.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var enc = isEbcdic ? Encoding.GetEncoding(37) : Encoding.ASCII;
            var d = enc.GetString(data, 0, data.Length);
            return (d);
        }

        /// <summary>
        /// Majority vote: each 0x20 byte (the ASCII space) counts for ASCII and each 0x40 byte (the
        /// EBCDIC space) counts for EBCDIC. For example, 500 bytes of 0x40 against 30 of 0x20 give
        /// true. A tie, including a header with neither byte, gives false and so selects ASCII.
        /// </summary>
        public static bool IsEbcdic(byte[] data)
        {
            var countOfSpaces = 0;
            var countOfEbcdicSpaces = 0;
            foreach (var c in data)
            {
                switch (c)
                {
                    case 0x20:
                        countOfSpaces++;
                        break;
                    case 0x40:
                        countOfEbcdicSpaces++;
                        break;
                }
            }
            return countOfEbcdicSpaces > countOfSpaces;
        }



        public static string GetFileNameWithoutExtension(string pathOrUrl)
        {
            // Trim trailing slashes
            pathOrUrl = pathOrUrl.TrimEnd('/');

            // Handle URLs like https://host.example/path/to/file.ext
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri))
            {
                pathOrUrl = uri.LocalPath; // gives "/path/to/file.ext"
            }

            // Extract filename without extension
            return Path.GetFileNameWithoutExtension(pathOrUrl);
        }





        /// <summary>
        /// Values are copied only into fields the feature class has: FindField returns -1 for the
        /// others, and those are skipped. Fields missing from the dictionary keep the row buffer
        /// defaults.
        /// </summary>
        public static void createSeismic2DLineFeatureInFeatureClass(FeatureClass fclass, string Vds, string vdsConnectionString)
        {
            var attributes = CreateSeismicLineFieldsFromVds(Vds, vdsConnectionString);
            var buffer = fclass.CreateRowBuffer();
            foreach (var attr in attributes)
            {
                var idx = buffer.FindField(attr.Key);
                if (idx != -1)
                {
                    buffer[idx] = attr.Value;
                }
            }
            var row = fclass.CreateRow(buffer);

            
            // The geometry helper opens its own reader on the same URL, so the volume is opened a
            // second time here.
            var polyLine = CreateSeismicLineGeometryFromVds(Vds, vdsConnectionString, fclass);

            row.SetShape(polyLine);
            // Store persists the shape that was set on the row created above.
            row.Store();
        }


        /// <summary>
        /// Size[0] is taken as the trace count and Size[1] as the number of samples per trace. The
        /// URL is trimmed and stored as a Uri, so a URL that is not absolute makes the Uri
        /// constructor throw.
        /// </summary>
        public static Dictionary<string,object> CreateSeismicLineFieldsFromVds(string url, string connectionString)
        {
            using (var r = new OpenVDSReader(url, connectionString))
            {
                var stats = r.Statistics();
                url = url.TrimEnd('/');
                var fields = new Dictionary<string, object>
                {
                    { "SchemaVersion", "4" },
                    { "Dimension", "2" },
                    { "Name", GetFileNameWithoutExtension(r.InputFileName)},
                    { "Droid", Guid.NewGuid().ToString()},
                    { "URL", new Uri(url, UriKind.Absolute) },
                    { "SeismicZDomain", (r.ZUnit).ToStringForFeatureClass() },
                    { "SeismicZUnit", r.ZUnitName },
                    { "LastModified", DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    { "SampleInterval", r.ZInc },
                    { "OrigSampleInterval", r.ZInc },
                    { "NoOfSamplesPerTrace", r.Size[1] },
                    { "OrigNoOfSamples", r.Size[1] },
                    { "DelayRecTime", 0 },
                    { "OrigSampleMin", stats.MinValue },
                    { "OrigSampleMax", stats.MaxValue },
                    { "SampleMin", stats.MinValue },
                    { "SampleMax", stats.MaxValue },
                    { "SampleAvg", stats.Avg },
                    { "SampleStdDev", Math.Sqrt(stats.Ssq/stats.Count)}, 
                    { "NoOfTraces", r.Size[0] },
                    { "NoOfInvalidTraces", 0 },
                    { "TextualFileHeader", DecodeTextualHeader(r.RawTextualHeader, IsEbcdic(r.RawTextualHeader)) },
                    { "Filesize_MB", r.FileSize / 1024 / 1024 },
                    { "SEGYFile", r.InputFileName },
                    { "Histogram", r.Histogram().HistogramToString() },
                    { "DataSampleFormatCode", r.DataType.ToStringForFeatureClass() }
                };
                // The shot-point range and average step are added only when there are any energy
                // source point numbers. Example: 51 numbers from 100 to 200 give SpStep (200 −
                // 100) / 50 = 2.
                var spList = r.EnergySourcePointNumbers;

                if (spList.Length != 0)
                {
                    fields.Add("SpMin", spList.Min());
                    fields.Add("SpMax", spList.Max());
                    var stepping = (double)(spList.Max() - spList.Min()) / (spList.Length - 1);
                    fields.Add("SpStep", Math.Round(stepping, 2));
                }
                return fields;
            }
        }

        /// <summary>
        /// Trace positions are read as interleaved x,y pairs, and an odd trailing value is dropped
        /// by the integer halving. Each vertex gets ZStart as its z, and the polyline takes the
        /// spatial reference of the target feature class.
        /// </summary>
        public static Polyline CreateSeismicLineGeometryFromVds(string url, string connectionString, FeatureClass featureClass)
        {
            using (var r = new OpenVDSReader(url, connectionString))
            {
                double[] rawTracePositions = r.getTracePositions();
                int number_of_points = rawTracePositions.Length / 2;
                List<Coordinate3D> pointList = new(number_of_points);

                for (int i = 0; i < number_of_points; i++)
                {
                    double x = rawTracePositions[2 * i];
                    double y = rawTracePositions[2 * i + 1];
                    pointList.Add(new Coordinate3D(x, y, r.ZStart));
                }

                var definition = featureClass.GetDefinition();
                return PolylineBuilderEx.CreatePolyline(pointList, definition.GetSpatialReference());
            }
        }





        /// <summary>
        /// Size[0], Size[1] and Size[2] are taken as the inline count, crossline count and samples
        /// per trace. The last line number is start + (count − 1) × step; for example, InlMin 1000,
        /// InlStep 2 and NInl 101 give InlMax 1200.
        /// </summary>
        public static Dictionary<string,object> CreateSeismicCubeFields(IVolumeMeta volumeMeta)
        {
            var stats = volumeMeta.Statistics();

            // Corners[0] becomes the origin, Corners[2] the end of the first inline and Corners[1]
            // the end of the first crossline. SampleStdDev is sqrt(Ssq / Count − Avg²), and
            // NoOfTraces is the inline count times the crossline count.
            var fields = new Dictionary<string, object>
            {
                { "SchemaVersion", "4" },
                { "Dimension", "3" },
                { "Droid", Guid.NewGuid().ToString() },
                { "Name" , GetFileNameWithoutExtension(volumeMeta.InputFileName) },
                { "SeismicZDomain", volumeMeta.ZUnit.ToStringForFeatureClass() },
                { "SeismicZUnit", volumeMeta.ZUnitName },                
                { "SampleInterval" ,volumeMeta.ZInc },
                { "OrigSampleInterval" ,volumeMeta.ZInc },
                { "NoOfSamplesPerTrace", volumeMeta.Size[2] },
                { "OrigNoOfSamples", volumeMeta.Size[2] },
                { "NInl" , volumeMeta.Size[0] },
                { "NCrl" , volumeMeta.Size[1] },
                { "InlMin" , volumeMeta.AnnotationStart[0] },
                { "CrlMin" , volumeMeta.AnnotationStart[1] },
                { "InlStep" , volumeMeta.AnnotationInc[0] },
                { "CrlStep" , volumeMeta.AnnotationInc[1] },
                { "InlMax" , volumeMeta.AnnotationStart[0] + ((volumeMeta.Size[0]-1) * volumeMeta.AnnotationInc[0]) },
                { "CrlMax" , volumeMeta.AnnotationStart[1] + ((volumeMeta.Size[1]-1) * volumeMeta.AnnotationInc[1]) },
                { "DelayRecTime" , volumeMeta.ZStart },

                 { "OrigSampleMin" , stats.MinValue },
                { "OrigSampleMax" , stats.MaxValue },
                { "SampleMin" , stats.MinValue },
                { "SampleMax" , stats.MaxValue },
                { "SampleAvg" , stats.Avg },
                { "SampleStdDev" , Math.Sqrt(stats.Ssq / stats.Count - stats.Avg * stats.Avg) },
                { "originX" , volumeMeta.Corners[0][0] },
                { "originY" , volumeMeta.Corners[0][1] },
                { "endFirstInlineX" , volumeMeta.Corners[2][0]},
                { "endFirstInlineY" , volumeMeta.Corners[2][1] },
                { "endFirstCrosslineX" , volumeMeta.Corners[1][0] },
                { "endFirstCrosslineY" , volumeMeta.Corners[1][1] },
                { "Filesize_MB" , volumeMeta.FileSize / 1024 / 1024 },
                { "SEGYFile" ,volumeMeta.InputFileName },
                { "LastModified" ,DateTime.Now.ToString()},
                { "NoOfTraces" , volumeMeta.Size[0]*volumeMeta.Size[1]},
                { "TextualFileHeader" , DecodeTextualHeader(volumeMeta.RawTextualHeader, IsEbcdic(volumeMeta.RawTextualHeader))},
                { "Histogram", volumeMeta.Histogram().HistogramToString() },
            };


            // InlStep / (InlMax − InlMin) reduces to 1 / (NInl − 1). The x and y terms are
            // therefore the offset from the origin to the end of the first crossline divided by
            // the number of inline gaps. Example: an offset of (300, 400) over 100 gaps gives 3
            // and 4, so InlInterval is 5.
            var inlInterval = Convert.ToDouble(fields["InlStep"]) * (Convert.ToDouble(fields["endFirstCrosslineX"]) - Convert.ToDouble(fields["originX"])) /
                                (Convert.ToDouble(fields["InlMax"]) - Convert.ToDouble(fields["InlMin"]));
            var inlInterval2 = Convert.ToDouble(fields["InlStep"]) * (Convert.ToDouble(fields["endFirstCrosslineY"]) - Convert.ToDouble(fields["originY"])) /
                                (Convert.ToDouble(fields["InlMax"]) - Convert.ToDouble(fields["InlMin"]));
            fields.Add("InlInterval", Math.Sqrt(inlInterval * inlInterval + inlInterval2 * inlInterval2));

            // Same construction along the other axis: the offset from the origin to the end of the
            // first inline, divided by the crossline gap count, gives CrlInterval.
            var crlInterval = Convert.ToDouble(fields["CrlStep"]) * (Convert.ToDouble(fields["endFirstInlineX"]) - Convert.ToDouble(fields["originX"])) /
                                (Convert.ToDouble(fields["CrlMax"]) - Convert.ToDouble(fields["CrlMin"]));
            var crlInterval2 = Convert.ToDouble(fields["CrlStep"]) * (Convert.ToDouble(fields["endFirstInlineY"]) - Convert.ToDouble(fields["originY"])) /
                                (Convert.ToDouble(fields["CrlMax"]) - Convert.ToDouble(fields["CrlMin"]));
            fields.Add("CrlInterval", Math.Sqrt(crlInterval * crlInterval + crlInterval2 * crlInterval2));
            fields.Add("DataSampleFormatCode", volumeMeta.DataType.ToStringForFeatureClass());

            return fields;
        }

    }
}
