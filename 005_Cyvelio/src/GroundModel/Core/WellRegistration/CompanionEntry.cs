namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// One key/value row of a log's companion table: a LAS ~Well/~Parameter mnemonic and its value, or
/// a CSV preamble key and its value.
/// </summary>
public sealed record CompanionEntry(string Key, string Value);
