/*
 * Immutable string key and value pair, compared by value like any record.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

public sealed record PreambleEntry(string Key, string Value);
