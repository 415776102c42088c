namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// The companion table found for a log: its name, its row layout, and whether a _Metadata table
/// stood beside the _sections table that was chosen.
/// </summary>
public sealed record CompanionRef(string TableName, CompanionSchemaKind Kind, bool BothExisted);
