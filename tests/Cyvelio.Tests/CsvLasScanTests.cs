using System.Text;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Las;

namespace Cyvelio.Tests;

public class CsvLasScanTests
{
    [Fact]
    public void CsvScanFindsDelimiterHeaderTypesPreambleAndXY()
    {
        var csv = "# exported\nSite,North Field\nEasting,Northing,Depth,Name\n" +
                  "500000.5,6500000.25,12.5,A\n500010.5,6500010.25,NA,B\n500020.5,6500020.25,13,C\n";

        var scan = Scanner.Scan(Encoding.UTF8.GetBytes(csv), ScanOptions.Default with { FilePath = "a.csv" });

        Assert.Equal(',', scan.Delimiter);
        Assert.Equal(new[] { "Easting", "Northing", "Depth", "Name" }, scan.Columns.Select(c => c.RawHeader));
        Assert.Equal(new[] { InferredType.Double, InferredType.Double, InferredType.Double, InferredType.String }, scan.Columns.Select(c => c.Type));
        Assert.Equal(3, scan.DataRows.Count);
        Assert.Equal(new[] { 4, 5, 6 }, scan.DataRowLineNumbers);
        Assert.Equal("North Field", scan.MetadataBlock["Site"]);
        Assert.Empty(scan.Anomalies);
        Assert.Equal(new XYSuggestion(0, 1, null), XYColumnSuggester.Suggest(scan.Columns.Select(c => c.RawHeader).ToList()));
    }

    [Fact]
    public void LasScanReadsSectionsWellNameAndCurves()
    {
        var las = "~Version Information\n VERS.   2.0 : CWLS LOG ASCII STANDARD - VERSION 2.0\n WRAP.   NO  : One line per depth step\n" +
                  "~Well Information\n STRT.M   100.0 : START DEPTH\n STOP.M   101.0 : STOP DEPTH\n STEP.M   0.5 : STEP\n" +
                  " NULL.   -999.25 : NULL VALUE\n WELL.   WELL-7 : WELL\n" +
                  "~Curve Information\n DEPT.M  : Depth\n GR.GAPI : Gamma ray\n" +
                  "~ASCII\n 100.0  45.5\n 100.5  -999.25\n 101.0  50.25\n";

        var scan = Scanner.Scan(Encoding.UTF8.GetBytes(las), ScanOptions.Default with { FilePath = "w.las", LasPreset = true });

        Assert.Equal(new[] { "DEPT", "GR" }, scan.Columns.Select(c => c.RawHeader));
        Assert.Equal(new[] { "DEPT (M)", "GR (GAPI)" }, scan.Columns.Select(c => c.Alias));
        Assert.All(scan.Columns, c => Assert.Equal(InferredType.Double, c.Type));
        Assert.Equal(3, scan.DataRows.Count);
        Assert.Equal("-999.25", scan.NullMarker);
        Assert.Equal(new[] { "Version", "Well", "Curve" }, scan.LasMetadataEntries.Select(e => e.Section).Distinct());
        Assert.Equal("WELL-7", WellNameResolver.Resolve("WELL", scan.MetadataBlock, "w.las"));
        Assert.Equal("w", WellNameResolver.Resolve(WellNameResolver.FilenameSentinel, scan.MetadataBlock, "/data/w.las"));
    }
}
