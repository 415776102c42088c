/*
 * Immutable progress snapshot holding a stage name plus current and total row counts.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

public sealed record ImportProgress(string Stage, int CurrentRow, int TotalRows);
