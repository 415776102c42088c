/*
 * Record holding the outcome of registering one row in a batch.
 */
using System.Collections.Generic;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Success and Skipped are separate flags; both actions and the error message are nullable.
/// </summary>
public sealed record BatchRegisterRowResult(
    string FcName,
    bool Success,
    bool Skipped,
    WellHeaderRowAction? HeaderAction,
    LinkerRowAction? LinkerAction,
    string? ErrorMessage,
    IReadOnlyList<string> Warnings);
