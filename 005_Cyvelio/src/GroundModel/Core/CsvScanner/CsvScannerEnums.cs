namespace Cyvelio.GroundModel.Core.CsvScanner;

public enum AnomalyAction
{
    Insert,
    Null,
    SkipRow,
    /// <summary>Leaves the value as it is; the panes never offer it as an action.</summary>
    Continue,
}

public enum FlagReason
{
    TypeMismatch,
    UnbalancedQuote,
    WrongColumnCount,
    MalformedMetadataRow,
}

public enum InferredType
{
    Int32,
    Int64,
    Double,
    Date,
    String,
}

/// <summary>
/// Scope for reusing one answer: the same column, the same value, or every remaining anomaly.
/// </summary>
public enum UseForAllScope
{
    Column,
    SameValue,
    AllRemaining,
}
