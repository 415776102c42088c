namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// Selects the companion row layout, so a new input format needs its own member.
/// </summary>
public enum CompanionSchemaKind
{
    /// <summary>LAS companion row.</summary>
    LasSections,

    /// <summary>CSV metadata row.</summary>
    CsvMetadata,
}

/// <summary>Outcome at the registry level as determined by the prescan step.</summary>
public enum PrescanOutcome
{
    /// <summary>The ingest will create a new well.</summary>
    WillCreateWell,

    /// <summary>The ingest will attach to an existing well.</summary>
    WillAttach,

    /// <summary>The well is already registered.</summary>
    AlreadyRegistered,

    /// <summary>File could not be parsed.</summary>
    Error,

    /// <summary>The log's well conflicts with the registry; a batch skips the log.</summary>
    WellConflict,
}
