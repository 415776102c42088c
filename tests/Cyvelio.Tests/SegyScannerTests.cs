/*
 * Each test writes a small SEG-Y file into a temporary folder owned by the test instance, patches
 * single trace header fields on the raw bytes where the case needs them, and only then opens the
 * file through the scanner view model or the seismic accessors. Expected values follow from the
 * cube's sample pattern, where sample k of trace n is n*10+k, and from its raw coordinates with
 * the -100 scalar. The import test also builds a file geodatabase in the same folder and reads the
 * written feature back. Dispose removes the folder and everything in it.
 */
using System.Buffers.Binary;
using System.Text;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using Cyvelio.GroundModel.Core.SegyScanner;
using Cyvelio.OpenCVUtilities;
using Cyvelio.SeismicDataAccessor;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyvelio.Tests;

/// <summary>
/// The SEG-Y scanner on small SEG-Y files written here: headers and their CSV export,
/// a 2D line's samples, trace positions for the map, and the import as line features.
/// </summary>
public class SegyScannerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh folder and the fixed file
    /// names it uses cannot clash with another test's.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("segyscanner-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes a value into one trace header field of a file SegyFile wrote (5 samples of 4 bytes per trace).</summary>
    private static void SetTraceHeaderField(string path, int trace, int bytePosition, int width, int value, bool littleEndian = false)
    {
        var bytes = File.ReadAllBytes(path);
        // Offset = 3600 bytes of textual and binary header, then 260 bytes per trace (240 header
        // plus 5 four-byte samples), then the 1-based field position minus one; e.g. trace 0, byte
        // 89 lands at 3600 + 88 = 3688. Files with another trace length would be patched in the
        // wrong place.
        var field = bytes.AsSpan(3600 + trace * (240 + 5 * 4) + bytePosition - 1, width);
        // Width 2 writes the value truncated to a short; every other width writes four bytes.
        // Big-endian is the default, the SEG-Y byte order.
        if (width == 2 && littleEndian) BinaryPrimitives.WriteInt16LittleEndian(field, (short)value);
        else if (width == 2) BinaryPrimitives.WriteInt16BigEndian(field, (short)value);
        else if (littleEndian) BinaryPrimitives.WriteInt32LittleEndian(field, value);
        else BinaryPrimitives.WriteInt32BigEndian(field, value);
        File.WriteAllBytes(path, bytes);
    }

    private static SEGYScannerViewModel OpenInScanner(string path)
    {
        // A new scanner per call, so each open starts from the view model's default settings.
        var scanner = new SEGYScannerViewModel(new CIMGenericView());
        scanner.SetSEGYFilename(path);
        return scanner;
    }

    [Fact]
    public void ScannerReadsTheHeadersAndExportsTheTraceHeadersToCsv()
    {
        var path = SegyFile.Write(Path.Combine(_dir, "cube.sgy"), SegyFile.Cube(), text: "C 1 CLIENT CYVELIO");

        var scanner = OpenInScanner(path);

        Assert.StartsWith("C 1 CLIENT CYVELIO", scanner.TextualHeader);
        // Byte 3217 holds the sample interval in microseconds (4000) and byte 3225 the sample
        // format code, 5 for IEEE floats.
        Assert.Equal(4000, scanner.BinaryHeaderRows.Single(r => r.Position == 3217).Value);
        Assert.Equal(5, scanner.NumberOfSamplesInTrace);
        Assert.Equal(5, scanner.BinaryHeaderRows.Single(r => r.Position == 3225).Value);
        Assert.Equal(6, scanner.MaxTrace);
        // Traces run inline by inline: crosslines 100, 102, 104 under inline 10, then again under
        // inline 12.
        Assert.Equal(new[] { 100, 102, 104, 100, 102, 104 }, scanner.TraceHeaders.Select(t => t.Crossline));

        // The "whole file" export: the header line, then the rows in chunks.
        var columns = scanner.TraceHeaderColumns.ToList();
        var csv = new StringWriter();
        // Called with an empty row list, WriteCsv yields just the column header line.
        TraceHeaderTableFormatter.WriteCsv(csv, new List<TraceHeader>(), columns);
        TraceHeaderTableFormatter.WriteRowsOnly(csv, scanner.BuildTraceHeadersInRange(0, scanner.NumberOfTracesInFile), columns);
        // Lines end in CRLF; the split gives the header plus one line per trace, so lines[5] is
        // the trace at index 4: inline 12, crossline 102.
        var lines = csv.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var header = lines[0].Split(',').ToList();
        var trace5 = lines[5].Split(',');

        Assert.Equal(7, lines.Length);
        Assert.Equal("12", trace5[header.IndexOf("inline")]);
        Assert.Equal("102", trace5[header.IndexOf("crossline")]);
        // The CSV keeps raw header values: 50010000 stays unscaled, with the -100 scalar beside it
        // (50010000 / 100 = 500100).
        Assert.Equal("50010000", trace5[header.IndexOf("ensemble_x_coordinate")]);
        Assert.Equal("-100", trace5[header.IndexOf("coordinate_scalar")]);
    }

    [Fact]
    public void TwoDLineLoadsItsSamplesWithTheirStatistics()
    {
        var path = SegyFile.Write(Path.Combine(_dir, "line.sgy"), SegyFile.Cube());
        using var accessor = SeismicAccessorFactory.Create(path, null);
        using var line = new Seismic2DLine(accessor);

        using var image = line.GetLine();

        // Samples down, traces across: sample k of trace n is n*10+k.
        Assert.Equal((5, 6), (image.Rows, image.Cols));
        Assert.Equal(43f, image.At<float>(3, 4));
        // Minimum is trace 0 sample 0, maximum trace 5 sample 4 (54); the mean is 2.5 * 10 + 2 =
        // 27, as trace and sample indices are spread evenly.
        Assert.Equal(new[] { 0.0, 54.0 }, line.MinMax());
        Assert.Equal(27.0, line.MeanStdDev()[0], 5);
        // GetSample takes the trace first, then the sample: trace 5, sample 2 holds 52.
        Assert.Equal(52f, line.GetSample(5, 2));
        // The histogram counts every sample of every tile, the maximum (54) included.
        using var left = image.ColRange(0, 3);
        using var right = image.ColRange(3, 6);
        // Each tile is 5 rows by 3 columns, so both together hold the 30 samples the histogram
        // must count.
        using var histogram = OpenCVUtils.CalculateHistogram([left, right], 0, 54);
        Assert.Equal(30.0, histogram.Sum().Val0);
    }

    [Fact]
    public void ThreeDVolumeCachesTheInlinesOfADescendingSurvey()
    {
        // Inline 12 is written first, then inline 10: the inline step is -2.
        var path = SegyFile.Write(Path.Combine(_dir, "desc.sgy"), SegyFile.Cube().OrderByDescending(t => t.Inline).ToList());
        // 189 and 193 are the trace header byte positions passed for the inline and crossline
        // numbers.
        using var volume = new Seismic3DVolume(SeismicAccessorFactory.Create(path, null), 189, 193);

        volume.BuildCache();

        Assert.Equal(-2, volume.InlineStep);
        // The cache maps each inline number to the first and last trace index holding it: traces 0
        // to 2 for inline 12, 3 to 5 for inline 10.
        Assert.Equal((0L, 2L), volume.inline_cache[12]);
        Assert.Equal((3L, 5L), volume.inline_cache[10]);
        Assert.Equal((100, 104), volume.MinMaxCrosslineNumber());
        // Trace 1 is on the current (first) inline: sample 2 of the cube's trace 4.
        Assert.Equal(42f, volume.GetSample(1, 2));
    }

    [Fact]
    public void TracePositionsApplyTheCoordinateScalarAndConvertSecondsOfArc()
    {
        var path = SegyFile.Write(Path.Combine(_dir, "arc.sgy"), SegyFile.Cube(), scalar: -100);
        // Coordinate units 2: the coordinates are seconds of arc.
        SetTraceHeaderField(path, 0, 89, 2, 2);

        var scanner = OpenInScanner(path);
        // Traces 0 to 5 in steps of 2 give traces 0, 2 and 4, hence three points, with X and Y
        // read as integers from bytes 181 and 185.
        var coordinates = scanner.GetCoordinates(0, 5, 2, 181, 185, false, 1, scanner.ConvertFromSecondsOfArc,
            CoordinateFormat.Integer, CoordinateFormat.Integer);

        Assert.True(scanner.ConvertFromSecondsOfArc);
        // WKID 4326 is geographic WGS 84, matching positions given in degrees.
        Assert.Equal(4326, scanner.SpatialRef.Wkid);
        // Trace 2: 50005000 / 100 = 500050 seconds of arc, 138.9027... degrees.
        Assert.Equal(3, coordinates.Count);
        Assert.Equal(500050 / 3600.0, coordinates[1].X, 9);
        Assert.Equal(6500025 / 3600.0, coordinates[1].Y, 9);

        // The preview's scaler override (0.01, a plain multiplier) scales the trace table as it scales the preview.
        scanner.ApplyScalars = true;
        scanner.MapPreviewScalerOverride = 0.01;
        scanner.ApplyMapPreviewScalerOverride = true;
        // TraceNr 1 is the first trace, whose raw X is 50000000: 50000000 * 0.01 = 500000.
        Assert.Equal(500000.0, scanner.TraceHeaders.First(t => t.TraceNr == 1).EnsembleXCoordinate, 6);
    }

    private sealed class ImportProgress : IProgressValueCounter
    {
        /// <summary>
        /// Continuations run asynchronously so the awaiting test does not resume on the thread
        /// reporting progress; TrySetResult lets further reports of 100 or more pass without
        /// throwing.
        /// </summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void SetProgress(double value)
        {
            // Values below 100 are ignored; only the final report ends the wait.
            if (value >= 100)
                Done.TrySetResult();
        }
    }

    [Fact]
    public async Task ImportWritesALineFeatureWithTheBinaryHeaderAndTheSampleImage()
    {
        var path = SegyFile.Write(Path.Combine(_dir, "L1001.sgy"), SegyFile.Cube());
        for (int t = 0; t < 6; t++)
        {
            // Bytes 197-200 get shot points 1001 to 1006 and bytes 201-202 the scalar -10, so the
            // imported shot point range becomes 1001 / 10 = 100.1 to 1006 / 10 = 100.6.
            SetTraceHeaderField(path, t, 197, 4, 1001 + t);
            SetTraceHeaderField(path, t, 201, 2, -10);
        }
        string gdbPath = Path.Combine(_dir, "lines.gdb");
        var fields = new SeismicLineFeatureClassFields();
        using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
        {
            var builder = new SchemaBuilder(gdb);
            // EPSG 32631 is WGS 84 / UTM zone 31N, the system of the cube's projected coordinates.
            builder.Create(new FeatureClassDescription("Seismic2D", fields.Fields, fields.GetShapeDescription(SpatialReferenceBuilder.CreateSpatialReference(32631))));
            Assert.True(builder.Build(), string.Join("; ", builder.ErrorMessages));
        }
        var progress = new ImportProgress();

        // The import command passes the scanner's sample interval unit; its colour table (WPF) is left out here.
        Task Import(string file) => SEGYScannerViewModel.SEGY_2D_3D_ImportFiles(true, _dir, RasterFormat.PNG, true, -2, 2,
            OpenCVLUT.GetLUT(OpenCVLUT.LUTName.HSV), [file], Path.Combine(gdbPath, "Seismic2D"),
            OpenInScanner(path).SampleViewerSampleIntervalUnit(), 197, 181, 185, CoordinateFormat.Integer, false, 1, CoordinateFormat.Integer,
            false, false, NullLogger.Instance, progress);
        // Completion is taken from the progress reaching 100, waited on for at most 60 seconds so
        // a hung import fails the test instead of blocking it.
        await Import(path);
        await progress.Done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        // A file that cannot be read fails the import, and the caller learns of it.
        await Assert.ThrowsAnyAsync<Exception>(() => Import(Path.Combine(_dir, "missing.sgy")));

        // The geodatabase is reopened to read the feature as stored; exactly one feature is
        // expected, since the failed import adds none.
        using var reopened = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var featureClass = reopened.OpenDataset<FeatureClass>("Seismic2D");
        using var cursor = featureClass.Search();
        Assert.True(cursor.MoveNext());
        var row = (Feature)cursor.Current;
        Assert.Equal("L1001", row["Name"]);
        // The binary header's 4000 µs interval is stored as 4 in milliseconds.
        Assert.Equal(4.0, Convert.ToDouble(row["SampleInterval"]));
        Assert.Equal("ms", row["SeismicZUnit"]);
        Assert.Equal(5, Convert.ToInt32(row["NoOfSamplesPerTrace"]));
        Assert.Equal(6, Convert.ToInt32(row["NoOfTraces"]));
        Assert.Equal(100.1, Convert.ToDouble(row["SpMin"]), 9);
        Assert.Equal(100.6, Convert.ToDouble(row["SpMax"]), 9);
        var polyline = Assert.IsType<Polyline>(row.GetShape());
        Assert.Equal(6, polyline.PointCount);
        // The first vertex is trace 0's position after the header scalar of -100.
        Assert.Equal(500000.0, polyline.Points[0].X, 6);
        Assert.Equal(6500000.0, polyline.Points[0].Y, 6);
        string image = new Uri((string)row["URL"]).LocalPath;
        Assert.Equal(Path.Combine(_dir, "L1001.png"), image);
        // The colour table colours the image: the largest sample (54) takes the HSV table's last entry.
        using var png = OpenCvSharp.Cv2.ImRead(image);
        // Pixel row 4, column 5 is sample 4 of trace 5, the value 54.
        Assert.Equal(new OpenCvSharp.Vec3b(255, 0, 0), png.At<OpenCvSharp.Vec3b>(4, 5));
        Assert.False(cursor.MoveNext());
    }

    [Fact]
    public void LittleEndianFileIsDetectedAndReadInItsByteOrder()
    {
        var traces = SegyFile.Cube();
        var path = SegyFile.Write(Path.Combine(_dir, "le.sgy"), traces, littleEndian: true, ibm: true);

        var scanner = OpenInScanner(path);

        // The scanner has to find the byte order itself: read big-endian, the 2-byte format code 1
        // would come out as 256 and the interval 4000 as another number.
        Assert.Equal(SEGYScannerViewModel.EndianName.Little, scanner.Endianess);
        Assert.Equal(1, scanner.BinaryHeaderRows.Single(r => r.Position == 3225).Value);
        Assert.Equal(4000, scanner.SampleIntervalInFile);
        Assert.Equal(new[] { 10, 10, 10, 12, 12, 12 }, scanner.TraceHeaders.Select(t => t.Inline));
    }

    [Fact]
    public void ScalarDividesWhenNegativeMultipliesWhenPositiveAndLeavesMinusOneToOneAlone()
    {
        // Negative scalars divide by their magnitude, positive ones multiply: 12345 / 100 = 123.45
        // and 12345 * 10 = 123450.
        Assert.Equal(123.45, SEGYScannerViewModel.ApplyScalar(12345, -100), 9);
        Assert.Equal(123450, SEGYScannerViewModel.ApplyScalar(12345, 10));
        Assert.Equal(12345, SEGYScannerViewModel.ApplyScalar(12345, -1));
        Assert.Equal(12345, SEGYScannerViewModel.ApplyScalar(12345, 0));
        Assert.Equal(12345, SEGYScannerViewModel.ApplyScalar(12345, 1));

        // A header elevation scalar of 0 (as written here) leaves the receiver elevation unscaled.
        var path = SegyFile.Write(Path.Combine(_dir, "elevation.sgy"), SegyFile.Cube());
        // Byte 41 is the receiver group elevation, set to 250 on trace 0.
        SetTraceHeaderField(path, 0, 41, 4, 250);
        var scanner = OpenInScanner(path);
        scanner.SampleViewerMouseTrace = 1;
        scanner.ElevationScalarComboIndex = 1;
        Assert.Equal(250, scanner.ScaledDepth(0, 41, 4));
    }

    [Fact]
    public void EbcdicTextualHeaderIsDetectedAndDecoded()
    {
        var path = SegyFile.Write(Path.Combine(_dir, "ebcdic.sgy"), SegyFile.Cube());
        // Code page 37, an EBCDIC code page, is only available in .NET once the code pages
        // provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var bytes = File.ReadAllBytes(path);
        // Padding to 3200 characters fills the whole textual header with EBCDIC bytes, so no ASCII
        // text from the writer remains.
        Encoding.GetEncoding(37).GetBytes("C 1 CLIENT EBCDIC SURVEY".PadRight(3200)).CopyTo(bytes, 0);
        File.WriteAllBytes(path, bytes);

        var scanner = OpenInScanner(path);

        Assert.Equal(SEGYReader.CharacterEncoding.EBCDIC, scanner.TextualEncoding);
        Assert.StartsWith("C 1 CLIENT EBCDIC SURVEY", scanner.TextualHeader);
        // Split into 40 lines of 80 characters.
        Assert.Equal(40, scanner.TextualHeader.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
