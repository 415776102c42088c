using System.Collections.Generic;

namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// The prescan's verdict on one log: its companion table, the well it maps to and where that well
/// would stand, the outcome, warnings gathered on the way, and the error message of an Error row.
/// </summary>
public sealed record PrescanRow(
    string FcName,
    string TableName,
    string WellId,
    string WellName,
    double? X,
    double? Y,
    double? Z,
    PrescanOutcome Outcome,
    IReadOnlyList<string> Warnings,
    string Message);
