/*
 * Describes one column by index, header forms, alias, inferred type and optional text length.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner;

public sealed record ColumnSpec(
    int Index,
    string RawHeader,
    string SanitizedFieldName,
    string Alias,
    InferredType Type,
    int? MaxObservedTextLength);
