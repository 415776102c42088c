/*
 * Each anomaly's action comes from a cell override first, then the first matching use-for-all
 * rule, then its own suggestion. Results are merged per file line, so a row ends with one action.
 * Insert values are recorded per line only from Insert cell overrides. Resolve hands both
 * dictionaries to FieldMap.
 */
using Cyvelio.GroundModel.Core.CsvScanner.Output;

namespace Cyvelio.GroundModel.Core.CsvScanner;

// Resolves the anomaly rows' default suggestions together with the per-column and per-cell
// overrides into the final per file-line action map, combining overlapping suggestions from
// different columns of one row restrictively.
public static class AnomalyActionResolver
{
    public static FieldMap Resolve(
        IReadOnlyList<Anomaly> anomalies,
        IReadOnlyList<UseForAllRule> rules,
        IReadOnlyDictionary<(int, int), AnomalyAction> cellOverrides,
        IReadOnlyDictionary<(int, int), string> insertedValues)
    {
        var resolved = new Dictionary<int, AnomalyAction>();
        var inserts = new Dictionary<int, string>();
        foreach (var a in anomalies)
        {
            var cell = (a.FileLine, a.ColumnIndex);
            AnomalyAction act;
            if (cellOverrides.TryGetValue(cell, out var explicitAct))
            {
                act = explicitAct;
                // Keyed by line, so a later Insert cell on the same line replaces this value, and
                // it stays recorded even if another column's action outranks Insert.
                if (act == AnomalyAction.Insert && insertedValues.TryGetValue(cell, out var val))
                    inserts[a.FileLine] = val;
            }
            else
            {
                act = TryMatchRule(rules, a, out var ruleAct) ? ruleAct : a.SuggestedAction;
            }
            if (resolved.TryGetValue(a.FileLine, out var existing))
                act = MoreRestrictive(existing, act);
            resolved[a.FileLine] = act;
        }
        return new FieldMap(resolved, inserts);
    }

    private static bool TryMatchRule(IReadOnlyList<UseForAllRule> rules, Anomaly a, out AnomalyAction action)
    {
        // Rules are checked in list order and the first match wins, so an earlier AllRemaining
        // rule shadows every later rule.
        foreach (var rule in rules)
        {
            var match = rule.Scope switch
            {
                UseForAllScope.AllRemaining => true,
                UseForAllScope.Column => rule.ColumnIndex == a.ColumnIndex,
                UseForAllScope.SameValue => string.Equals(rule.RawValue, a.OriginalRawValue, StringComparison.Ordinal),
                _ => false,
            };
            if (match)
            {
                action = rule.Action;
                return true;
            }
        }
        // This value is ignored on false; the caller uses the anomaly's suggested action instead.
        action = AnomalyAction.Insert;
        return false;
    }

    private static AnomalyAction MoreRestrictive(AnomalyAction a, AnomalyAction b)
    {
        int Rank(AnomalyAction x) => x switch
        {
            AnomalyAction.SkipRow => 2,
            AnomalyAction.Null => 1,
            _ => 0,
        };
        // A tie keeps the existing action a; for example, Null then SkipRow gives SkipRow (2 over
        // 1).
        return Rank(a) >= Rank(b) ? a : b;
    }
}
