/*
 * Pairs a scope, an optional column index and a raw value with an anomaly action.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner;

public sealed record UseForAllRule(
    UseForAllScope Scope,
    int? ColumnIndex,
    string RawValue,
    AnomalyAction Action);
