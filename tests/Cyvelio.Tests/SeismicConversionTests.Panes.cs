/*
 * Runs each dock pane's command through the job helpers and checks both the job's final state and
 * the files or features it wrote. Every test calls Jobs() first; its result exposes the queued
 * WorkItems. Inputs are built in the test folder, pane properties are set, and the command is
 * executed inside RunJob, which yields the finished job with its State and Description. Several
 * tests end by pointing the pane at a file that does not exist and checking that the job is
 * faulted with a readable reason.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Cyvelio.Models;
using Cyvelio.Services;
using Cyvelio.SegySDK.SegyIO;
using Cyvelio.UI;
using OpenVDSInterop;

namespace Cyvelio.Tests;

/// <summary>
/// The jobs as their dock panes run them: vertical offsets, NetCDF name clashes, 3D
/// volume outlines and time/depth conversion of a VDS, through the job manager and the stand-in geodatabase.
/// </summary>
public partial class SeismicConversionTests
{
    [Fact]
    public void UpsertPaneWritesConstantScaledAndHeaderOffsets()
    {
        Jobs();
        GroundModelCore.Resolve<ICloudConnectionService>().Add(new LocalConnectionConfig());
        var segy = Line();
        var vds = ToVds(segy, true, "ensemblenumber=193:4");
        var pane = new UpsertVdsMetadataDockpaneViewModel { InputFileNames = vds };

        // Each call runs the pane's command as a job, requires success, then reopens the VDS to
        // read the offsets the job stored, one per trace.
        double[] Run()
        {
            Assert.Equal(JobState.Success, RunJob(() => pane.RunCommand.Execute(null)).State);
            using var wrapper = new OpenVDSWrapper(vds);
            return wrapper.GetVerticalOffsets();
        }

        pane.SelectedCalculationMethod = CalculationMethod.Constant;
        pane.ConstantValue = 12.5;
        Assert.Equal(new[] { 12.5, 12.5, 12.5, 12.5 }, Run());
        pane.SelectedCalculationMethod = CalculationMethod.Scale;
        pane.ScaleValue = 2;
        // Scale multiplies the offsets already stored: the 12.5 left by the constant run becomes
        // 25, so these runs depend on their order.
        Assert.Equal(new[] { 25.0, 25, 25, 25 }, Run());
        // Trace by trace from the SEG-Y headers: here the crossline numbers, bytes 193-196.
        pane.SelectedCalculationMethod = CalculationMethod.UseTraceHeader;
        pane.SegyFileUrl = segy;
        pane.TraceBytePosition = 193;
        pane.SelectedFieldWidth = Segy.FieldWidth.Four;
        // The line's four traces carry crosslines 201 to 204, which become the offsets.
        Assert.Equal(new[] { 201.0, 202, 203, 204 }, Run());
    }

    [Theory]
    [InlineData(ConflictResolutionOption.Overwrite, "cube.nc")]
    [InlineData(ConflictResolutionOption.KeepBoth, "cube(1).nc")]
    [InlineData(ConflictResolutionOption.Skip, null)]
    public void NetCdfPaneSettlesANameClashByTheChosenOption(ConflictResolutionOption option, string? written)
    {
        var jobs = Jobs();
        var existing = Path.Combine(_dir, "cube.nc");
        File.WriteAllText(existing, "old");
        var pane = new SegyToNetCdfDockpaneViewModel
        {
            InputFileNames = new() { Cube() },
            OutputFolder = _dir,
            SelectedInputConnection = new LocalConnectionConfig(),
            SelectedSpatialReferenceItem = new SpatialReferenceItem("WGS 84 / UTM zone 31N", 32631),
            SelectedConflictResolutionOption = option
        };
        // The count taken before the command lets the Skip case show that no job was queued.
        int queued = jobs.WorkItems.Count;

        if (written is null)
        {
            // Skip is settled before any job is queued, so there is no job for RunJob to wait on.
            pane.ConvertCommand.Execute(null);
            Assert.Equal(queued, jobs.WorkItems.Count);
            Assert.Equal("old", File.ReadAllText(existing));
            return;
        }
        Assert.Equal(JobState.Success, RunJob(() => pane.ConvertCommand.Execute(null)).State);
        using (var file = new NetCdfReader(Path.Combine(_dir, written)))
            Assert.Equal(5, file.DimensionLength("z"));
        // Only Overwrite replaces the old file; KeepBoth writes cube(1).nc and leaves the old one
        // holding "old".
        Assert.Equal(written != "cube.nc", File.ReadAllText(existing) == "old");
    }

    [Fact]
    public void VolumePaneWritesTheCornerOutlineOfA3DVolume()
    {
        Jobs();
        var zgy = Path.Combine(_dir, "grid.zgy");
        // The volume pane reads the ZGY written here from the grid SEG-Y in two-way time.
        new SegyToZgy(SegyFile.Write(Path.Combine(_dir, "grid.sgy"), Grid()), zgy, VerticalDomain.TWT).Run();
        var gdb = Path.Combine(_dir, "cubes.gdb");
        Directory.CreateDirectory(gdb);
        Assert.True(FeatureClassUtils.CreateSeismicFeatureClass(gdb, "Cubes", SeismicFeatureClassDomain.Seismic3DCube, SpatialReferenceBuilder.CreateSpatialReference(32631)));
        var pane = new ImportZGYDockpaneViewModel
        {
            InputVolumes = new() { zgy },
            SelectedSourceConnection = new LocalConnectionConfig(),
            // A layer renamed in the map: the feature class is still the dataset Cubes.
            SelectedFeatureClassInput = new ProInputItem("Seismic cubes", gdb, "Cubes")
        };
        // The picker cleared after a choice: the import keeps the last feature class chosen.
        pane.SelectedFeatureClassInput = null;

        Assert.Equal(JobState.Success, RunJob(() => pane.ImportCommand.Execute(null)).State);

        using var connection = new TableConnection(gdb, "Cubes");
        using var cursor = connection.featureClass.Search(null, false);
        Assert.True(cursor.MoveNext());
        var feature = (Feature)cursor.Current;
        Assert.Equal(10, Convert.ToInt32(feature["InlMin"]));
        Assert.Equal(104, Convert.ToInt32(feature["CrlMax"]));
        // Ssq is the reader's exact sum of squared deviations over both inlines.
        Assert.Equal(Math.Sqrt((60 + 2 * 5 * (625 + 225 + 25)) / 30.0), Convert.ToDouble(feature["SampleStdDev"]), 6);
        Assert.Equal(new Uri(zgy).ToString(), feature["URL"].ToString());
        var outline = (Polygon)feature.GetShape();
        Assert.Equal((500000.0, 6500000.0, 500050.0, 6500025.0), (outline.Extent.XMin, outline.Extent.YMin, outline.Extent.XMax, outline.Extent.YMax));
        // Four corners plus the first point repeated to close the ring.
        Assert.Equal(5, outline.PointCount);

        // Each volume that fails is named in the failed job's message.
        pane.InputVolumes = new() { Path.Combine(_dir, "a.zgy"), Path.Combine(_dir, "b.zgy") };
        // Neither file exists; the job goes on past the first failure, so both names reach its
        // description.
        var failed = RunJob(() => pane.ImportCommand.Execute(null));
        Assert.Equal(JobState.Faulted, failed.State);
        Assert.Contains("a.zgy import failed", failed.Description);
        Assert.Contains("b.zgy import failed", failed.Description);
    }

    [Fact]
    public void DepthConvertPaneConvertsA2DVdsInTheVolumesCoordinateSystem()
    {
        Jobs();
        var sref = SpatialReferenceBuilder.CreateSpatialReference(32631);
        var vds = Path.Combine(_dir, "line.vds");
        Assert.True(SegyToVds.Run(new SegyToVdsRunOptionsBuilder().WithInputFiles(Line()).WithOutput(vds).WithIs2D(true).WithCrsWkt(sref.Wkt).Build()).isSuccess);
        // A seabed at 1000 ms under the whole line: its 5 samples (0 to 16 ms) lie in 1500 m/s water.
        OSGeo.GDAL.Gdal.AllRegister();
        // A 2 by 2 raster of 100 m cells with its top-left corner at (399950, 6000100), north up
        // because of the negative row step.
        using (var seabed = OSGeo.GDAL.Gdal.GetDriverByName("GTiff").Create(Path.Combine(_dir, "seabed.tif"), 2, 2, 1, OSGeo.GDAL.DataType.GDT_Float32, null))
        {
            seabed.SetGeoTransform(new double[] { 399950, 100, 0, 6000100, 0, -100 });
            seabed.SetProjection(sref.Wkt);
            seabed.GetRasterBand(1).WriteRaster(0, 0, 2, 2, new float[] { -1000, -1000, -1000, -1000 }, 2, 2, 0, 0);
        }
        var pane = new DepthConvertDataViewModel
        {
            SelectedDataCategory = DataCategory.Vds,
            SeabedSource = new ProInputItem("seabed", _dir, "seabed.tif"),
            GroundVelocity = 2000,
            SourceVdsUrl = vds,
            OutputWorkspace = _dir
        };

        Assert.Equal(JobState.Success, RunJob(() => pane.ConvertCommand.Execute(null)).State);

        // The output is written in OutputWorkspace, named after the source with a _depth_m suffix.
        using var output = new OpenVDSWrapper(Path.Combine(_dir, "line_depth_m.vds"));
        Assert.Equal("m", output.GetZUnit());
        // Depth = 1500 m/s * t / 2: the last sample at 16 ms gives 1500 * 0.016 / 2 = 12 m, the
        // first at 0 ms gives 0.
        Assert.Equal((0f, 12f), (output.GetAxisDescriptor(0).min, output.GetAxisDescriptor(0).max));
        // Every sample lies above the seabed, so the water velocity alone sets each depth and
        // trace 1's values 10 to 14 come back unchanged.
        Assert.Equal(new float[] { 10, 11, 12, 13, 14 }, output.Read(new[] { 1, 0 }, new[] { 2, 5 }, 0));

        // A source that cannot be opened fails the job with the conversion's own reason.
        pane.SourceVdsUrl = Path.Combine(_dir, "missing.vds");
        var failed = RunJob(() => pane.ConvertCommand.Execute(null));
        Assert.Equal(JobState.Faulted, failed.State);
        Assert.Contains("Failed to open VDS file", failed.Description);
    }
}
