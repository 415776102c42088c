using System;
using System.Runtime.CompilerServices;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// What the user wants to occupy matrix row 0 — the merge counterpart of
/// <see cref="BottomRowOverride"/> (which only ever adds size). Like the bottom variant this is
/// centre- And anchor-agnostic: it decides what kind of row 0 exists, so geographic positioning
/// (centre/anchor) never interacts with it.
/// </summary>
/// <remarks>
/// Three statuses exist:
/// <list type="bullet">
///   <item><description><see cref="Auto"/> (default) — the system decides; grid-geometry-changing
///   files are blocked with a prompt, CSV/R fails hard with a resave banner.</description></item>
///   <item><description><see cref="At(int)"/> — explicit merge: CSV data starts at the stated 1-based
///   file line; matrix row 0 at that position is the explicit row’s seed or NaN.</description></item>
///   <item><description><see cref="None"/> — explicit no-merge: matrix row 0 is a pure NaN expansion row.</description></item>
/// </list>
/// </remarks>
public readonly record struct RowOverride : IEquatable<RowOverride>
{
    /// <summary>
    /// Private so that values come only from Auto, None and At. A default RowOverride is Auto,
    /// because the flag starts false and the line number starts null.
    /// </summary>
    private RowOverride(bool isExplicit, int? lineNumber)
    {
        // This flag alone tells None from Auto, since both carry a null line number. Record
        // equality compares it, so None never equals Auto.
        IsExplicit = isExplicit;
        OneIndexedLineNumber = lineNumber;
    }

    /// <summary>True for <see cref="At(int)"/> and <see cref="None"/>; false for <see cref="Auto"/>.</summary>
    public bool IsExplicit { get; }

    /// <summary>
    /// The user-specified 1-based line number of the row’s start for <see cref="At(int)"/>; null otherwise.
    /// </summary>
    public int? OneIndexedLineNumber { get; }

    /// <summary>The Auto default.</summary>
    public static RowOverride Auto => default;

    /// <summary>No-merge sentinel — matrix row 0 is pure NaN, no CSV data from the file reaches the model.</summary>
    public static RowOverride None => new RowOverride(isExplicit: true, lineNumber: null);

    /// <summary>Explicit line number; the line is 1-based and must be at least 2.</summary>
    public static RowOverride At(int oneIndexedLineNumber) =>
        new RowOverride(isExplicit: true, lineNumber: oneIndexedLineNumber);
}
