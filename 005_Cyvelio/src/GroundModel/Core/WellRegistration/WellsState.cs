using System.Collections.Generic;

namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// The Wells feature class as the prescan sees it: whether it has a WellId field, the well ids it
/// holds, and the well each registered log is attached to.
/// </summary>
public sealed record WellsState(
    bool HasWellIdField,
    IReadOnlySet<string> WellIds,
    IReadOnlyDictionary<string, string> LogNameToWellId);
