using System.Runtime.InteropServices;
using System.Text;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Cyvelio.GroundModel.Core.NetCdf;
using Cyvelio.Models;
using Cyvelio.OpenVds;
using Cyvelio.Services;
using Cyvelio.SegySDK.SegyIO;
using NetCdfHeaderField = Cyvelio.GroundModel.Core.NetCdf.HeaderFieldData;

namespace Cyvelio.Tests;

/// <summary>
/// SEG-Y to NetCDF, VDS and ZGY, 3D volumes and 2D lines to features, over
/// the native and host stand-ins, on small SEG-Y files the tests write.
/// </summary>
// The panes take their job queue from GroundModelCore, which the module tests start and stop with
// the add-in: these tests run apart from them.
[Collection("Licence server")]
public partial class SeismicConversionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("seismic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Cube() => SegyFile.Write(Path.Combine(_dir, "cube.sgy"), SegyFile.Cube());

    /// <summary>The cube with inlines running north and crosslines east, 25 m apart: a 25 x 50 m grid from (500000, 6500000).</summary>
    private static List<SegyFile.TraceSpec> Grid() =>
        SegyFile.Cube().Select(t => t with { X = 50000000 + (t.Crossline - 100) / 2 * 2500, Y = 650000000 + (t.Inline - 10) / 2 * 2500 }).ToList();

    /// <summary>One 2D line of four traces on inline 7; the ensemble number is the crossline number (bytes 193-196).</summary>
    private string Line()
    {
        var traces = Enumerable.Range(0, 4)
            .Select(n => new SegyFile.TraceSpec(7, 201 + n, 40000000 + n * 1000, 600000000 + n * 500, Enumerable.Range(0, 5).Select(k => (float)(n * 10 + k)).ToArray()))
            .ToList();
        return SegyFile.Write(Path.Combine(_dir, "line.sgy"), traces);
    }

    private string ToVds(string segy, bool is2D, params string[] headerFields)
    {
        var vds = Path.ChangeExtension(segy, ".vds");
        var options = new SegyToVdsRunOptionsBuilder().WithInputFiles(segy).WithOutput(vds).WithIs2D(is2D).WithHeaderFields(headerFields).Build();
        var result = SegyToVds.Run(options);
        Assert.True(result.isSuccess, result.errorOrResult);
        return vds;
    }

    [Fact]
    public void SegyToNetCdfWritesTheGridWithItsCrs()
    {
        var nc = Path.Combine(_dir, "cube.nc");
        var sref = SpatialReferenceBuilder.CreateSpatialReference(32631);

        Assert.True(new SegyToNetCdf(Cube(), nc).Convert(sref));

        using var file = new NetCdfReader(nc);
        // One y position per inline, one x position per crossline, five samples per trace; z runs
        // down from 0 in ms.
        Assert.Equal(2, file.DimensionLength("y"));
        Assert.Equal(3, file.DimensionLength("x"));
        Assert.Equal(5, file.DimensionLength("z"));
        Assert.Equal(new double[] { 0, -4, -8, -12, -16 }, file.Doubles("z"));
        Assert.Equal(sref.Wkt, file.TextAttribute("data", "esri_pe_string"));
        // data[x, y, z]: the first trace of the second inline is trace 3, samples 30..34.
        var data = file.Floats("data");
        Assert.Equal(new float[] { 0, 1, 2, 3, 4 }, data.Take(5));
        Assert.Equal(new float[] { 30, 31, 32, 33, 34 }, data.Skip(5).Take(5));
    }

    /// <summary>The job queue, with GroundModelCore started first when no add-in has started it (or it was stopped).</summary>
    private static IJobManager Jobs()
    {
        try
        {
            if (GroundModelCore.Resolve<IJobManager>() is { } jobs)
                return jobs;
        }
        catch (ObjectDisposedException)
        {
        }
        GroundModelCore.initialize(null, null);
        return GroundModelCore.Resolve<IJobManager>();
    }

    /// <summary>
    /// Starts a pane's job as the host's UI thread does, with a synchronization context for the
    /// job manager's completion message, and waits for the job.
    /// </summary>
    private static JobInfo RunJob(Action start)
    {
        var jobs = Jobs();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        try
        {
            start();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        var job = jobs.WorkItems.Last();
        job.Task.Wait();
        return job;
    }

    [Fact]
    public void ConvertPaneWritesAVdsOfTheCube()
    {
        Jobs();
        var segy = Cube();
        var pane = new ConvertSegyToVdsDockpaneViewModel
        {
            SelectedInputConnection = new LocalConnectionConfig(),
            InputFileOrUrls = new() { segy },
            SelectedInputFileOrUrl = segy
        };

        Assert.Equal(_dir, pane.OutputFolder);
        var job = RunJob(() => pane.ConvertCommand.Execute(null));

        Assert.Equal(JobState.Success, job.State);
        using var reader = new OpenVDSReader(Path.Combine(_dir, "cube.vds"));
        Assert.False(reader.Is2D());
        Assert.Equal(new long[] { 2, 3, 5 }, reader.Size);
        Assert.Equal(new float[] { 10, 100 }, reader.AnnotationStart);
        Assert.Equal(new float[] { 0, 54 }, reader.DataRange);
        // Inline 12 (index 1), crosslines 102 and 104: traces 4 and 5.
        Assert.Equal(new float[] { 40, 41, 42, 43, 44, 50, 51, 52, 53, 54 }, reader.Read(new long[] { 1, 1, 0 }, new long[] { 1, 2, 5 }, 0));
    }

    [Fact]
    public void SegyToZgyWritesTheCubeTheZgyReaderReadsBack()
    {
        var zgy = Path.Combine(_dir, "cube.zgy");

        new SegyToZgy(Cube(), zgy, VerticalDomain.TWT).Run();

        using var reader = VolumeReaderFactory.CreateStandaloneVolumeReader(zgy, VolumeReaderType.ZGY);
        var meta = reader.Metadata;
        Assert.Equal(new long[] { 2, 3, 5 }, meta.Size);
        Assert.Equal(new float[] { 10, 100 }, meta.AnnotationStart);
        Assert.Equal(new float[] { 2, 2 }, meta.AnnotationInc);
        Assert.Equal(UnitDimension.time, meta.ZUnit);
        Assert.Equal(4, meta.ZInc);
        // Corners: (first inline, first crossline), (last, first), (first, last), (last, last).
        Assert.Equal(new[] { 500000.0, 6500000.0 }, meta.Corners[0]);
        Assert.Equal(new[] { 500075.0, 6500037.5 }, meta.Corners[1]);
        Assert.Equal(new[] { 500050.0, 6500025.0 }, meta.Corners[2]);
        Assert.Equal(Enumerable.Range(0, 30).Select(i => (float)(i / 5 * 10 + i % 5)), reader.ReadRawRasterData(new long[] { 0, 0, 0 }, new long[] { 2, 3, 5 }, 0));
    }

    [Fact]
    public void SegyToZgyInDepthWritesItsVerticalUnitAsMetres()
    {
        var zgy = Path.Combine(_dir, "depth.zgy");

        new SegyToZgy(Cube(), zgy, VerticalDomain.Depth).Run();

        using var reader = VolumeReaderFactory.CreateStandaloneVolumeReader(zgy, VolumeReaderType.ZGY);
        Assert.Equal(("m", 1.0), (reader.Metadata.ZUnitName, reader.Metadata.ZUnitFactor));
    }

    [Fact]
    public void CubeFieldsOfA3DVolumeHoldItsGridCornersAndStatistics()
    {
        var vds = ToVds(Cube(), false);

        using var reader = VolumeReaderFactory.CreateStandaloneVolumeReader(vds, VolumeReaderType.VDS);
        var fields = SeismicFeatureClassUtils.CreateSeismicCubeFields(reader.Metadata);

        Assert.Equal("3", fields["Dimension"]);
        Assert.Equal(2L, fields["NInl"]);
        Assert.Equal(3L, fields["NCrl"]);
        Assert.Equal(10f, fields["InlMin"]);
        Assert.Equal(12f, fields["InlMax"]);
        Assert.Equal(104f, fields["CrlMax"]);
        Assert.Equal(500000.0, (double)fields["originX"], 6);
        Assert.Equal(500050.0, (double)fields["endFirstInlineX"], 6);
        Assert.Equal(6500037.5, (double)fields["endFirstCrosslineY"], 6);
        Assert.Equal(Math.Sqrt(75 * 75 + 37.5 * 37.5), (double)fields["InlInterval"], 6);
        Assert.Equal(54.0, fields["SampleMax"]);
        // Every inline counts: the samples n * 10 + k of traces n = 0..5 average 27.
        Assert.Equal(27.0, (double)fields["SampleAvg"], 6);
        // Ssq is the exact sum of squared deviations from 27 over both inlines: 10 within each
        // trace and 5 * 25^2, 5 * 15^2 or 5 * 5^2 for each trace's offset.
        Assert.Equal(Math.Sqrt((60 + 2 * 5 * (625 + 225 + 25)) / 30.0), (double)fields["SampleStdDev"], 6);
        Assert.Equal("Time", fields["SeismicZDomain"]);
        Assert.StartsWith("[{", (string)fields["Histogram"]);
    }

    [Fact]
    public void TwoDVdsBecomesAPolylineFeature()
    {
        var vds = ToVds(Line(), true, "ensemblenumber=193:4");
        var gdb = Path.Combine(_dir, "lines.gdb");
        Directory.CreateDirectory(gdb);
        var sref = SpatialReferenceBuilder.CreateSpatialReference(32631);
        Assert.True(FeatureClassUtils.CreateSeismicFeatureClass(gdb, "Lines2D", SeismicFeatureClassDomain.Seismic2DLine, sref));

        using (var connection = new TableConnection(gdb, "Lines2D"))
            SeismicFeatureClassUtils.createSeismic2DLineFeatureInFeatureClass(connection.featureClass, vds, "");

        using var reread = new TableConnection(gdb, "Lines2D");
        using var cursor = reread.featureClass.Search(null, false);
        Assert.True(cursor.MoveNext());
        var feature = (Feature)cursor.Current;
        Assert.Equal("line", feature["Name"]);
        Assert.Equal(4, Convert.ToInt32(feature["NoOfTraces"]));
        var line = (Polyline)feature.GetShape();
        Assert.Equal(4, line.PointCount);
        Assert.Equal(400000, line.Points[0].X, 6);
        Assert.Equal(400030, line.Points[3].X, 6);
        Assert.Equal(6000015, line.Points[3].Y, 6);
        Assert.False(cursor.MoveNext());
    }

    [Fact]
    public void TwoDVdsRasterReadStartsAtTheFirstRequestedSample()
    {
        using var reader = new OpenVDSRasterReader(ToVds(Line(), true));

        // Traces 1..4 and samples 2..3, 1-based: samples 1 and 2 of each trace, sample by sample.
        var raster = reader.read(4, 2, 1, 4, 2, 3);
        var samples = new float[8];
        Buffer.BlockCopy(Convert.FromBase64String(raster.data), 0, samples, 0, 32);
        Assert.Equal(new float[] { 1, 11, 21, 31, 2, 12, 22, 32 }, samples);
    }

    [Fact]
    public void LongLineStatisticsCountTheSamplesReadAtTheCoarserLevel()
    {
        // 5000 traces are read at LOD 1, every other trace and sample: the traces read alternate
        // between 10 and -10, as all the samples do, so the spread is 10.
        var traces = Enumerable.Range(0, 5000)
            .Select(n => new SegyFile.TraceSpec(7, 1 + n, 40000000 + n * 1000, 600000000, Enumerable.Repeat(n % 4 < 2 ? 10f : -10f, 2).ToArray()))
            .ToList();
        using var reader = new OpenVDSReader(ToVds(SegyFile.Write(Path.Combine(_dir, "long.sgy"), traces), true));

        var fields = SeismicFeatureClassUtils.CreateSeismicLineFieldsFromVds(reader);

        Assert.Equal(10.0, (double)fields["SampleStdDev"], 6);
        Assert.Equal(reader.Histogram().Bins().Sum(), reader.Histogram().SampleCount);
    }

    [Fact]
    public void CoarseReadOfAVdsWithoutLodLevelsKeepsTheSamplesTheVolumeHas()
    {
        // Level 1 is taken from level 0, every other trace and sample; the request runs past the
        // four traces, and the cells beyond them stay 0.
        var vds = Path.Combine(_dir, "line.vds");
        Assert.True(SegyToVds.Run(new SegyToVdsRunOptionsBuilder().WithInputFiles(Line()).WithOutput(vds).WithIs2D(true).WithLodLevels(0).Build()).isSuccess);
        using var reader = new OpenVDSReader(vds);

        Assert.Equal(new float[] { 0, 2, 4, 20, 22, 24, 0, 0, 0 }, reader.Read(new long[] { 0, 0, 0 }, new long[] { 3, 3, 0 }, 1));
    }

    [Fact]
    public void LiveTraceOutlineLeavesOutDeadTraces()
    {
        // The trace at inline 12, crossline 104 (the north-east corner cell) holds one value only.
        var traces = Grid();
        traces[5] = traces[5] with { Samples = new float[] { 7, 7, 7, 7, 7 } };
        var zgy = Path.Combine(_dir, "grid.zgy");
        new SegyToZgy(SegyFile.Write(Path.Combine(_dir, "grid.sgy"), traces), zgy, VerticalDomain.TWT).Run();
        var sref = SpatialReferenceBuilder.CreateSpatialReference(32631);

        using var reader = VolumeReaderFactory.CreateStandaloneVolumeReader(zgy, VolumeReaderType.ZGY);
        reader.Metadata.setLiveTraceCalculator(new LivetraceCalculator());
        reader.Metadata.Statistics();
        var outline = reader.Metadata.liveTracePolygon(sref);

        // The grid's cells span the corner traces: inline halves north, crossline thirds east.
        var engine = GeometryEngine.Instance;
        Assert.Equal((500000.0, 6500000.0, 500050.0, 6500025.0), (outline.Extent.XMin, outline.Extent.YMin, outline.Extent.XMax, outline.Extent.YMax));
        Assert.True(engine.Contains(outline, MapPointBuilderEx.CreateMapPoint(500045, 6500005, sref)));
        Assert.True(engine.Contains(outline, MapPointBuilderEx.CreateMapPoint(500020, 6500020, sref)));
        Assert.False(engine.Contains(outline, MapPointBuilderEx.CreateMapPoint(500045, 6500020, sref)));
    }

    [Fact]
    public void HeaderOverridesReadNameOffsetAndWidth()
    {
        var field = NetCdfHeaderField.FromString("inlinenumber=9:4");
        Assert.Equal(("inlinenumber", 9, 4), (field.Name, field.ByteLocation, field.FieldWidth));
        // Coordinate fields carry their format as a fourth part, as the panes write them.
        var x = NetCdfHeaderField.FromString(new HeaderFieldData("ensemblexcoordinate", 73, 4, "X").ToString());
        Assert.Equal(("ensemblexcoordinate", 73, 4), (x.Name, x.ByteLocation, x.FieldWidth));
        Assert.Throws<FormatException>(() => NetCdfHeaderField.FromString("inlinenumber=189"));
        Assert.Throws<FormatException>(() => NetCdfHeaderField.FromString("inlinenumber=a:4"));
    }

    [Fact]
    public void TwoDAnalysisFindsTheLineHeadersAndRejectsACube()
    {
        var analyzer = new Seismic2DAnalyzer(ensembleBytePositions: new List<int> { 21, 193 });

        var (line, _) = analyzer.Analyze(Line(), "");
        var (cube, message) = analyzer.Analyze(Cube(), "");

        // Byte 21 holds no ensemble numbers in these files, so the crossline bytes win.
        Assert.Equal((193, 181, 185), line);
        Assert.Null(cube);
        Assert.Contains("Ensemble Number Field: ❌ Failed", message);
    }

    /// <summary>Reads a NetCDF file back through libnetcdf's C API.</summary>
    private sealed class NetCdfReader : IDisposable
    {
        private const string Lib = "libnetcdf.so.19";
        [DllImport(Lib)] private static extern int nc_open(string path, int mode, out int ncid);
        [DllImport(Lib)] private static extern int nc_close(int ncid);
        [DllImport(Lib)] private static extern int nc_inq_dimid(int ncid, string name, out int dimid);
        [DllImport(Lib)] private static extern int nc_inq_dimlen(int ncid, int dimid, out nuint length);
        [DllImport(Lib)] private static extern int nc_inq_varid(int ncid, string name, out int varid);
        [DllImport(Lib)] private static extern int nc_inq_varndims(int ncid, int varid, out int ndims);
        [DllImport(Lib)] private static extern int nc_inq_vardimid(int ncid, int varid, int[] dimids);
        [DllImport(Lib)] private static extern int nc_inq_attlen(int ncid, int varid, string name, out nuint length);
        [DllImport(Lib)] private static extern int nc_get_att_text(int ncid, int varid, string name, byte[] value);
        [DllImport(Lib)] private static extern int nc_get_var_float(int ncid, int varid, float[] values);
        [DllImport(Lib)] private static extern int nc_get_var_double(int ncid, int varid, double[] values);

        private readonly int _ncid;

        public NetCdfReader(string path) => Check(nc_open(path, 0, out _ncid));

        private static void Check(int status) => Assert.Equal(0, status);

        public int DimensionLength(string name)
        {
            Check(nc_inq_dimid(_ncid, name, out int dimid));
            Check(nc_inq_dimlen(_ncid, dimid, out nuint length));
            return (int)length;
        }

        private (int VarId, int Count) Variable(string name)
        {
            Check(nc_inq_varid(_ncid, name, out int varid));
            Check(nc_inq_varndims(_ncid, varid, out int ndims));
            var dims = new int[ndims];
            Check(nc_inq_vardimid(_ncid, varid, dims));
            int count = 1;
            foreach (var d in dims)
            {
                Check(nc_inq_dimlen(_ncid, d, out nuint length));
                count *= (int)length;
            }
            return (varid, count);
        }

        public float[] Floats(string name)
        {
            var (varid, count) = Variable(name);
            var values = new float[count];
            Check(nc_get_var_float(_ncid, varid, values));
            return values;
        }

        public double[] Doubles(string name)
        {
            var (varid, count) = Variable(name);
            var values = new double[count];
            Check(nc_get_var_double(_ncid, varid, values));
            return values;
        }

        public string TextAttribute(string variable, string name)
        {
            var (varid, _) = Variable(variable);
            Check(nc_inq_attlen(_ncid, varid, name, out nuint length));
            var bytes = new byte[(int)length];
            Check(nc_get_att_text(_ncid, varid, name, bytes));
            return Encoding.UTF8.GetString(bytes);
        }

        public void Dispose() => nc_close(_ncid);
    }
}
