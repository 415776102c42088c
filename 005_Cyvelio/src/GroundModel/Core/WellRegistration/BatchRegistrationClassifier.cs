/*
 * Classifies a batch of scanned log feature classes into prescan rows that say whether registering
 * each log would create a well, attach to an existing well, find it already registered, or fail.
 * Classify walks the rows in input order and hands each one to ClassifyOne. Two collections
 * persist across the whole batch, so results depend on row order: a set of log names that flags
 * later duplicates, and the first non-empty well name seen for each well id. ClassifyOne runs a
 * fixed sequence of checks and stops at the first failure. Warnings gathered before a failure are
 * kept on the error row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.GroundModel.Core.WellRegistration
{
    /// <summary>
    /// Pure classification of one scanned log against the wells layer: build a
    /// <see cref="PrescanRow"/> (outcome + warnings) with no ArcGIS dependency.
    /// </summary>
    public static class BatchRegistrationClassifier
    {
        /// <summary>
        /// Returns exactly one row per input, in input order. The name set ignores case, so "Log1"
        /// and "LOG1" count as duplicates. Well ids are compared with case.
        /// </summary>
        public static IReadOnlyList<PrescanRow> Classify(IReadOnlyList<FcScanData> rows, WellIdentityMapping las, WellIdentityMapping csv, WellsState wells)
        {
            var result = new List<PrescanRow>(rows.Count);
            var seenFcNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var namesById = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (FcScanData fc in rows)
            {
                // The set and dictionary are passed by reference, so every call can see what
                // earlier rows recorded.
                result.Add(ClassifyOne(fc, las, csv, wells, seenFcNames, namesById));
            }

            return result;
        }

        private static PrescanRow ClassifyOne(FcScanData fc, WellIdentityMapping las, WellIdentityMapping csv,
            WellsState wells, ISet<string> seenFcNames, IDictionary<string, string> namesById)
        {
            List<string> warnings = new List<string>();

            // This check comes first and does not depend on the row, so when the field is missing
            // every row fails here, before its name is recorded.
            if (!wells.HasWellIdField)
            {
                return Error(fc, "Wells feature class has no WellId field.", warnings);
            }

            // The first log with a given name passes; each later one becomes an error. The name is
            // recorded even if this row then fails a later check.
            if (!seenFcNames.Add(fc.FcName))
            {
                return Error(fc, "Duplicate log feature class name in the batch.", warnings);
            }

            if (fc.Companion == null)
            {
                return Error(fc, "No companion metadata table (_sections / _Metadata) found.", warnings);
            }

            if (fc.CompanionError != null)
            {
                return Error(fc, "Companion table unreadable: " + fc.CompanionError, warnings);
            }

            if (fc.Companion.BothExisted)
            {
                warnings.Add("Both _sections and _Metadata exist; using _sections.");
            }

            if (fc.DuplicateKeys.Count > 0)
            {
                warnings.Add("Duplicate keys in companion (first occurrence used): " + string.Join(", ", fc.DuplicateKeys));
            }

            // LAS sections use the las mapping; every other companion kind uses csv.
            WellIdentityMapping mapping = fc.Companion.Kind == CompanionSchemaKind.LasSections ? las : csv;
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.WellIdKey))
            {
                return Error(fc, "No well id mapping for this companion kind.", warnings);
            }

            // The value is trimmed, so an entry that holds only spaces counts as missing.
            string wellId = Lookup(fc, mapping.WellIdKey, warnings)?.Trim();
            if (string.IsNullOrEmpty(wellId))
            {
                return Error(fc, $"Well id entry '{mapping.WellIdKey}' missing or empty in companion.", warnings);
            }

            // The name is optional. An empty name is never recorded, so it cannot claim an id
            // before a later row that has a real name.
            string wellName = (Lookup(fc, mapping.WellNameKey, warnings) ?? "").Trim();
            if (wellName.Length > 0)
            {
                if (namesById.TryGetValue(wellId, out string firstName))
                {
                    if (!string.Equals(firstName, wellName, StringComparison.Ordinal))
                    {
                        warnings.Add($"Well name '{wellName}' differs from '{firstName}' already seen for id '{wellId}' (first wins).");
                    }
                }
                else
                {
                    // The name is recorded before the footprint checks, so a row that fails below
                    // still fixes the name for its id.
                    namesById[wellId] = wellName;
                }
            }

            // Log footprint: fail hard if it can't be read.
            if (fc.FeatureCount == 0)
            {
                return Error(fc, "Log feature class has no features.", warnings);
            }

            if (!fc.FirstX.HasValue || !fc.FirstY.HasValue)
            {
                return Error(fc, "Could not read a point from the log feature class.", warnings);
            }

            double x = fc.FirstX.Value;
            double y = fc.FirstY.Value;
            // Z is optional and falls back to 0. X and Y must both be present.
            double z = fc.FirstZ ?? 0;

            string message = null;
            PrescanOutcome outcome;
            // An existing binding decides the outcome first. The same id gives AlreadyRegistered,
            // and a different id is an error. Only unbound logs are checked against the known well
            // ids.
            if (wells.LogNameToWellId.TryGetValue(fc.FcName, out string boundWell))
            {
                if (string.Equals(boundWell, wellId, StringComparison.Ordinal))
                {
                    outcome = PrescanOutcome.AlreadyRegistered;
                }
                else
                {
                    outcome = PrescanOutcome.Error;
                    message = $"Log is already attached to a different well ('{boundWell}').";
                }
            }
            else
            {
                outcome = wells.WellIds.Contains(wellId) ? PrescanOutcome.WillAttach : PrescanOutcome.WillCreateWell;
            }

            // Only a new well is placed at the log's point, so the (0, 0) warning applies only to
            // WillCreateWell.
            if (outcome == PrescanOutcome.WillCreateWell && x == 0 && y == 0)
            {
                warnings.Add("New well would be created at (0, 0).");
            }

            return new PrescanRow(fc.FcName, fc.Companion.TableName, wellId, wellName, x, y, z, outcome, warnings, message);
        }

        /// <summary>
        /// Companion may be null here, so the table name is null in that case. The id, name and
        /// coordinates are always null on an error row.
        /// </summary>
        private static PrescanRow Error(FcScanData fc, string message, IReadOnlyList<string> warnings)
        {
            return new PrescanRow(fc.FcName, fc.Companion?.TableName, null, null, null, null, null, PrescanOutcome.Error, warnings, message);
        }

        /// <summary>
        /// Does a linear, case-sensitive scan and returns the first matching entry. A null or empty
        /// key returns null, so an unset name key reads as no name.
        /// </summary>
        private static string Lookup(FcScanData fc, string key, List<string> warnings)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            foreach (CompanionEntry entry in fc.Entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                {
                    return entry.Value;
                }
            }

            return null;
        }
    }
}
