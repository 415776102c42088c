using System.Text;
using Cyvelio.GroundModel.Core.CsvScanner.Las;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Holds one file scan. Leaving out the trailing optional values gives not sampled, zero omitted
/// rows and no null marker.
/// </summary>
public sealed record ScanResult(
    string FilePath,
    Encoding Encoding,
    char Delimiter,
    char DecimalSeparator,
    IReadOnlyList<ColumnSpec> Columns,
    IReadOnlyList<IReadOnlyList<string>> DataRows,
    IReadOnlyList<int> DataRowLineNumbers,
    IReadOnlyDictionary<string, string> MetadataBlock,
    IReadOnlyList<LasMetadataEntry> LasMetadataEntries,
    IReadOnlyList<Anomaly> Anomalies,
    int TotalRows,
    int InvalidRowCount,
    int DataStartLine,
    IReadOnlyList<IReadOnlyList<string>> PreambleRows,
    RowClassification Classification,
    int CommentLineCount,
    bool IsSampled = false,
    int OmittedRowCount = 0,
    string? NullMarker = null);
