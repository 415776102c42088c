using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Cyvelio.Metadata;

namespace Cyvelio.Tests;

/// <summary>Dataset metadata (J31), settings pages (J33), help (J34) and seismic URL re-pointing (J35).</summary>
public class MetadataTests
{
    [Fact]
    public void SeismicUrlsAreRepointedToAFolderThenByTextInTheGeodatabase()
    {
        var (gdb, fc) = SeismicFeatureClass("s3://bucket/old/a.vds", "https://host/old/b%20c.vds", " ", "s3://bucket/old/");

        var rows = SeismicUrlUpdater.ReadUrlRows(fc);
        var plan = SeismicUrlUpdater.PlanRows(rows, SeismicUrlUpdateMode.TargetFolder, "s3://bucket/new/");
        Assert.Equal((4, 2, 1, 1), (plan.ScannedCount, plan.UpdatedCount, plan.SkippedBlankCount, plan.SkippedInvalidFilenameCount));
        SeismicUrlUpdater.ApplyUpdates(gdb, fc, plan.Updates);
        Assert.Equal(new[] { "s3://bucket/new/a.vds", "s3://bucket/new/b%20c.vds", " ", "s3://bucket/old/" },
            SeismicUrlUpdater.ReadUrlRows(fc).Select(r => r.Url));

        var text = SeismicUrlUpdater.PlanRows(SeismicUrlUpdater.ReadUrlRows(fc).Take(2), SeismicUrlUpdateMode.ReplaceText, "/new/", "/archive/");
        SeismicUrlUpdater.ApplyUpdates(gdb, fc, text.Updates);
        Assert.Equal(new[] { "s3://bucket/archive/a.vds", "s3://bucket/archive/b%20c.vds" },
            SeismicUrlUpdater.ReadUrlRows(fc).Take(2).Select(r => r.Url));
    }

    [Fact]
    public void TextPlanIsCancelledWhenAPathDoesNotHoldTheText()
    {
        var rows = new[] { new SeismicUrlRow(1, "/data/old/a.segy"), new SeismicUrlRow(2, null), new SeismicUrlRow(3, "/other/b.segy") };

        var plan = SeismicUrlUpdater.PlanTextReplacement(rows, "/old/", "/new/");

        Assert.True(plan.Cancelled);
        Assert.Empty(plan.Updates);
        Assert.Contains("ObjectID 3", plan.CancellationReason);
        Assert.Equal(1, plan.SkippedBlankCount);
        // Without the unmatched row every path holds the text; the blank row is skipped, not blocking.
        Assert.Equal("/data/new/a.segy", Assert.Single(SeismicUrlUpdater.PlanTextReplacement(rows.Take(2), "/old/", "/new/").Updates).NewUrl);
    }

    [Fact]
    public void FolderPlanKeepsTheFileNameAndSkipsPathsWithoutOne()
    {
        var rows = new[] { new SeismicUrlRow(1, @"C:\surveys\line%231.sgy"), new SeismicUrlRow(2, "https://host/vol/"), new SeismicUrlRow(3, "https://host/a%2Fb") };

        var plan = SeismicUrlUpdater.PlanFolderReplacement(rows, "https://cdn/new");

        Assert.Equal("https://cdn/new/line%231.sgy", Assert.Single(plan.Updates).NewUrl);
        Assert.Equal(2, plan.SkippedInvalidFilenameCount);
    }

    [Fact]
    public void ApplyWritesNothingWhenARequestedRowIsMissing()
    {
        var (gdb, fc) = SeismicFeatureClass("s3://b/a.vds");

        var e = Assert.Throws<InvalidOperationException>(() => SeismicUrlUpdater.ApplyUpdates(gdb, fc,
            new[] { new SeismicUrlUpdate(1, "s3://b/a.vds", "s3://c/a.vds"), new SeismicUrlUpdate(9, "x", "y") }));

        Assert.Contains("9", e.Message);
        Assert.Equal("s3://b/a.vds", SeismicUrlUpdater.ReadUrlRows(fc)[0].Url);
    }

    [Fact]
    public void MetadataOfEveryKindReadsBackAsItsOwnType()
    {
        var options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { JsonMetadataExtensions.PolymorphicTypeResolver } },
        };
        var stored = new Dictionary<string, DatasetMetadata>
        {
            ["Survey.gdb|Lines"] = new SeismicMetadata { Unit = ZUnit.ms },
            ["dem.tif"] = new RasterMetadata { Unit = ZUnit.ft },
            ["Survey.gdb|Wells"] = new GenericFeatureClassMetadata { HasZ = true, ZUnit = ZUnit.m },
            ["tiles"] = new GenericMetadata { CustomFields = new() { ["datum"] = 12.5 } },
        };

        var json = JsonSerializer.Serialize(stored, options);
        var back = JsonSerializer.Deserialize<Dictionary<string, DatasetMetadata>>(json, options)!;

        Assert.Equal(ZUnit.ms, Assert.IsType<SeismicMetadata>(back["Survey.gdb|Lines"]).Unit);
        Assert.Equal(("Depth", "ft"), (back["dem.tif"].DomainDisplay, back["dem.tif"].UnitDisplay));
        Assert.True(Assert.IsType<GenericFeatureClassMetadata>(back["Survey.gdb|Wells"]).HasZ);
        Assert.Equal(12.5, Assert.IsType<GenericMetadata>(back["tiles"]).CustomFields.GetDouble("datum"));
    }

    private static (Geodatabase, FeatureClass) SeismicFeatureClass(params string[] urls)
    {
        var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(Path.Combine(Path.GetTempPath(), $"meta-{Guid.NewGuid():N}.gdb"))));
        var builder = new SchemaBuilder(gdb);
        builder.Create(new FeatureClassDescription("SeismicVolumes", new[] { FieldDescription.CreateStringField("URL", 512) },
            new ShapeDescription(GeometryType.Polygon, SpatialReferenceBuilder.CreateSpatialReference(4326))));
        Assert.True(builder.Build());
        var fc = gdb.OpenDataset<FeatureClass>("SeismicVolumes");
        foreach (var url in urls)
        {
            using var buffer = fc.CreateRowBuffer();
            buffer["URL"] = url;
            fc.CreateRow(buffer);
        }
        return (gdb, fc);
    }
}
