/*
 * Recomputes the Z of every row in one copied borehole feature class from the surface cache,
 * choosing a mode from the class's schema and name. RewriteFc reads metadata and skips classes
 * without Z. A class whose last underscore segment is LOCA goes to a point mode that sets Z to the
 * surface. Otherwise it probes depth-like columns for any values and lets DepthColumnClassifier
 * pick them: one depth gives a point at surface minus depth, two give a top-and-base multipoint.
 * Each mode passes a per-row callback to the editor's RewriteGeometry and returns null for rows it
 * cannot rebuild, recording why in the shared warning list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ
{
    /// <summary>
    /// Rewrites the 3D geometry of borehole-like output feature classes
    /// (LOCA, Lithology, LBSG, Georef, QARef) from the cached reference
    /// surface Z. Schema-driven: the per-FC rewrite
    /// strategy depends on which depth columns exist with non-null values.
    /// </summary>
    public sealed class BoreholeGeometryWriter
    {
        /// <summary>
        /// Added to the columns each callback reads only when the feature class has the field.
        /// </summary>
        private const string LocaIdField = "LOCA_ID";
        private const string WellIdField = "WellId";
        /// <summary>
        /// Largest per-axis difference, in feature-class units, between cached and row X/Y before a
        /// drift warning; e.g. a 2e-6 offset warns.
        /// </summary>
        private const double XyTolerance = 1e-6;

        /// <summary>
        /// Field-name endings that mark depth columns.
        /// </summary>
        private static readonly string[] DepthEndings =
            { "_TOP", "_BASE", "_DPTH", "_FROM", "_TO" };

        /// <summary>
        /// Whole-name LAS mnemonics matched ignoring case, so DEPTH or md count as depth columns.
        /// </summary>
        private static readonly HashSet<string> LasDepthMnemonics =
            new(StringComparer.OrdinalIgnoreCase) { "DEPT", "DEPTH", "MD", "TVD", "TVDSS" };

        /// <summary>
        /// Excludes <c>LBSG_</c>-prefixed summary columns
        /// (<c>LBSG_TOP</c>, <c>LBSG_BASE</c>, <c>LBSG_GRADE_TOP</c>, …) — these are
        /// not geometry.
        /// </summary>
        private static bool IsDepthSuffix(string name)
        {
            // These prefix and ending checks are case-sensitive: GEOL_TOP qualifies, geol_top does
            // not, and LBSG_BASE is excluded before any ending is tried.
            if (name.StartsWith("LBSG_")) return false;
            foreach (var ending in DepthEndings)
                if (name.EndsWith(ending)) return true;
            return LasDepthMnemonics.Contains(name);
        }

        private readonly IFeatureClassEditor _editor;

        public BoreholeGeometryWriter(IFeatureClassEditor editor)
        {
            _editor = editor;
        }

        /// <summary>
        /// Rewrites the geometry of the at-output FC. Skips a row with an
        /// <see cref="AdjustZWarning"/> if key lookup fails, source geometry is the
        /// wrong shape, or depth values are null; X/Y drift beyond
        /// <see cref="XyTolerance"/> is only reported. Returns the per-FC warning log.
        /// </summary>
        public IReadOnlyList<AdjustZWarning> RewriteFc(
            string fcPath,
            IReadOnlyDictionary<string, (double FcX, double FcY, double? Z)> surfaceCache,
            Func<RowContext, string> keySelector,
            CancellationToken ct)
        {
            var warnings = new List<AdjustZWarning>();
            var meta = _editor.GetMetadata(fcPath);

            // A feature class without Z gets one warning and no rows are touched.
            if (!meta.HasZ)
            {
                warnings.Add(new AdjustZWarning(null, $"{FcName(fcPath)}: has no Z values, skipping"));
                return warnings;
            }

            // Presence is checked ignoring case, but the constant spelling is what is later passed
            // as a key column.
            bool hasLocaId = meta.Fields.Any(f => string.Equals(f.Name, LocaIdField, StringComparison.OrdinalIgnoreCase));
            bool hasWellId = meta.Fields.Any(f => string.Equals(f.Name, WellIdField, StringComparison.OrdinalIgnoreCase));

            // LOCA rows take the surface Z directly rather than a depth-derived Z.
            if (GroupName(fcPath) == "LOCA")
            {
                // Chosen by name, not schema: GroupName must be exactly LOCA, so CYVELIO_LOCA
                // matches and CYVELIO_loca does not; depth columns are never consulted here.
                RewriteLoca(fcPath, surfaceCache, keySelector, hasLocaId, warnings, ct);
                return warnings;
            }

            // Probe depth columns for values. Two classified -> use both (top + base).
            // One -> use it (single-depth Z). Zero -> skip with warning.
            var depthCandidates = meta.Fields.Select(f => f.Name)
                                     .Where(IsDepthSuffix)
                                     .ToList();
            // Only depth-like candidates are probed; the classifier still receives every field,
            // flagged true only for probed ones that had a value.
            var fieldsWithValue = _editor.GetFieldsWithAnyValue(fcPath, depthCandidates);
            var withValueSet = new HashSet<string>(fieldsWithValue);
            var classified = DepthColumnClassifier.Classify(
                meta.Fields.Select(f => f.Name)
                           .Select(n => (n, withValueSet.Contains(n)))
                           .ToList());

            // No classified column leaves nothing to measure from, so the class is skipped with
            // one warning.
            if (classified.Count == 0)
            {
                warnings.Add(new AdjustZWarning(null, $"{FcName(fcPath)}: no depth columns with values found, skipping"));
                return warnings;
            }
            if (classified.Count == 1)
            {
                RewriteSingleDepth(fcPath, classified[0], surfaceCache, keySelector,
                                    hasLocaId, hasWellId, meta.HasM, warnings, ct);
            }
            else
            {
                // With two or more classified columns, only the first two are used, as top then
                // base; RewriteTwoDepth reorders per row if their values are swapped.
                RewriteTwoDepth(fcPath, classified[0], classified[1], surfaceCache, keySelector,
                                 hasLocaId, hasWellId, meta.SpatialReference, warnings, ct);
            }
            return warnings;
        }

        // ------------------- Per-mode rewrite methods -------------------

        private void RewriteLoca(
            string fcPath,
            IReadOnlyDictionary<string, (double FcX, double FcY, double? Z)> cache,
            Func<RowContext, string> keySelector,
            bool hasLocaId,
            List<AdjustZWarning> warnings,
            CancellationToken ct)
        {
            // These are the columns the callback reads from ctx.Values; without LOCA_ID none are
            // requested, which suits the ByRowXY selector that reads only the shape.
            string[] keyCols = hasLocaId ? new[] { LocaIdField } : Array.Empty<string>();
            _editor.RewriteGeometry(fcPath, keyCols, ctx =>
            {
                var key = keySelector(ctx) ?? "";
                // A key missing from the cache means the row's wellhead was never sampled, e.g. a
                // key absent from the wellhead source.
                if (!cache.TryGetValue(key, out var info))
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: key not in cache, skipping row"));
                    return null;
                }
                if (ctx.CurrentShape is not MapPoint m0)
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: expected MapPoint geometry"));
                    return null;
                }

                // Unlike the depth modes, an off-raster key is reported per row here.
                var z = info.Z ?? 0.0;
                if (info.Z is null)
                    warnings.Add(new AdjustZWarning(key, $"key {key} outside raster — leaving SHAPE.Z = 0"));

                // Drift is only reported; the new point keeps the row's own X/Y and spatial
                // reference, and no M value is passed.
                CheckDrift(key, info.FcX, info.FcY, m0.X, m0.Y, fcPath, warnings);
                return MapPointBuilderEx.CreateMapPoint(m0.X, m0.Y, z, m0.SpatialReference);
            }, ct);
        }

        private void RewriteSingleDepth(
            string fcPath,
            string depthField,
            IReadOnlyDictionary<string, (double FcX, double FcY, double? Z)> cache,
            Func<RowContext, string> keySelector,
            bool hasLocaId,
            bool hasWellId,
            bool hasM,
            List<AdjustZWarning> warnings,
            CancellationToken ct)
        {
            // Resulting order is WellId, LOCA_ID, then the depth field, each of the first two only
            // when present.
            var keyCols = new List<string> { depthField };
            if (hasLocaId) keyCols.Insert(0, LocaIdField);
            if (hasWellId) keyCols.Insert(0, WellIdField);

            _editor.RewriteGeometry(fcPath, keyCols.ToArray(), ctx =>
            {
                var key = keySelector(ctx) ?? "";
                if (!cache.TryGetValue(key, out var info))
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: key not in cache, skipping row"));
                    return null;
                }
                if (ctx.CurrentShape is not MapPoint m0)
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: expected MapPoint geometry"));
                    return null;
                }
                // The depth arrives in its declared field type and is coerced by AsDouble.
                var depthVal = AsDouble(ctx.Values[depthField]);
                if (depthVal is null)
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: null {depthField}, skipping row"));
                    return null;
                }

                // Depth is measured down from the surface: surface 52.3 and depth 4.0 give Z 48.3;
                // off the raster the surface counts as 0, giving -4.0, with no extra warning for
                // the row.
                double z = (info.Z ?? 0.0) - depthVal.Value;
                CheckDrift(key, info.FcX, info.FcY, m0.X, m0.Y, fcPath, warnings);

                // M is carried over only when the feature class has M values.
                return hasM
                    ? MapPointBuilderEx.CreateMapPoint(m0.X, m0.Y, z, m0.M, m0.SpatialReference)
                    : MapPointBuilderEx.CreateMapPoint(m0.X, m0.Y, z, m0.SpatialReference);
            }, ct);
        }

        private void RewriteTwoDepth(
            string fcPath,
            string depthCol1,
            string depthCol2,
            IReadOnlyDictionary<string, (double FcX, double FcY, double? Z)> cache,
            Func<RowContext, string> keySelector,
            bool hasLocaId,
            bool hasWellId,
            SpatialReference fcSr,
            List<AdjustZWarning> warnings,
            CancellationToken ct)
        {
            // Same column order as the single-depth mode, with both depth fields last.
            var keyCols = new List<string> { depthCol1, depthCol2 };
            if (hasLocaId) keyCols.Insert(0, LocaIdField);
            if (hasWellId) keyCols.Insert(0, WellIdField);

            _editor.RewriteGeometry(fcPath, keyCols.ToArray(), ctx =>
            {
                var key = keySelector(ctx) ?? "";
                if (!cache.TryGetValue(key, out var info))
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: key not in cache, skipping row"));
                    return null;
                }
                // Only the first and last source points are used; any middle points are not
                // rebuilt.
                if (ctx.CurrentShape is not Multipoint src || src.Points.Count < 2)
                {
                    warnings.Add(new AdjustZWarning(key, $"{FcName(fcPath)}: expected Multipoint with at least 2 points"));
                    return null;
                }
                var top = AsDouble(ctx.Values[depthCol1]);
                var bot = AsDouble(ctx.Values[depthCol2]);

                if (top is not null && bot is not null && top > bot)
                {
                    // Defensive reorder in case depth columns are swapped.
                    (top, bot) = (Math.Min(top.Value, bot.Value), Math.Max(top.Value, bot.Value));
                }

                // When only one column has a value, mirror it and name the missing
                // column in the warning.
                if (top is null && bot is null)
                {
                    warnings.Add(new AdjustZWarning(key,
                        $"{FcName(fcPath)}: both {depthCol1} and {depthCol2} are null, skipping row"));
                    return null;
                }
                if (top is null)
                {
                    warnings.Add(new AdjustZWarning(key,
                        $"{GroupName(fcPath)} {key}: top depth ({depthCol1}) is null, mirroring base"));
                    top = bot;
                }
                if (bot is null)
                {
                    warnings.Add(new AdjustZWarning(key,
                        $"{GroupName(fcPath)} {key}: bottom depth ({depthCol2}) is null, mirroring top"));
                    bot = top;
                }

                // E.g. surface 100, top 2 and base 5 give zTop 98 and zBot 95; after mirroring
                // both depths are equal, so both points get the same Z.
                var baseZ = info.Z ?? 0.0;
                var zTop = baseZ - Math.Min(top!.Value, bot!.Value);
                var zBot = baseZ - Math.Max(top.Value, bot.Value);

                // The top Z goes on the first source point and the base Z on the last, each
                // keeping its own X/Y.
                var pTop = src.Points[0];
                var pBot = src.Points[^1];
                // Drift is checked against the first point only.
                CheckDrift(key, info.FcX, info.FcY, pTop.X, pTop.Y, fcPath, warnings);

                // New points take the feature class's spatial reference rather than the source
                // points', and no M values are carried.
                return MultipointBuilderEx.CreateMultipoint(
                    new[] {
                        MapPointBuilderEx.CreateMapPoint(pTop.X, pTop.Y, zTop, fcSr),
                        MapPointBuilderEx.CreateMapPoint(pBot.X, pBot.Y, zBot, fcSr),
                    },
                    spatialReference: fcSr);
            }, ct);
        }

        /// <summary>
        /// The cached X/Y is where the surface was sampled, while the row X/Y is what the feature
        /// class holds; each axis is compared separately.
        /// </summary>
        private static void CheckDrift(string key, double cacheX, double cacheY, double fcX, double fcY,
                                        string fcPath, List<AdjustZWarning> warnings)
        {
            if (Math.Abs(cacheX - fcX) > XyTolerance || Math.Abs(cacheY - fcY) > XyTolerance)
            {
                warnings.Add(new AdjustZWarning(key,
                    $"{FcName(fcPath)}: X/Y drift: cache=({cacheX:G17},{cacheY:G17}) fc=({fcX:G17},{fcY:G17})"));
            }
        }

        // Numeric coercion for values read in their declared field type.
        private static double? AsDouble(object? v) => v switch
        {
            null => null,
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            // GUIDs and DBNull and unsupported types: convert.ToDouble will throw — let it.
            _ => Convert.ToDouble(v),
        };

        /// <summary>
        /// Last segment of an FC path, used as the prefix on every warning so the
        /// log can be grouped per-FC after a multi-FC run.
        /// </summary>
        private static string FcName(string fcPath)
        {
            // Handles both separators: "a.gdb\X_LOCA" and "a.gdb/X_LOCA" both give X_LOCA, and a
            // path with neither is returned whole.
            int slash = fcPath.LastIndexOfAny(new[] { '/', '\\' });
            return slash >= 0 ? fcPath[(slash + 1)..] : fcPath;
        }

        /// <summary>
        /// <c>CYVELIO_LOCA</c> → <c>LOCA</c>, <c>QAREFPOINTS_Lithology</c> → <c>Lithology</c>.
        /// Used by warning text so the operator can read which table a warning
        /// belongs to (LOCA, Lithology, LBSG, QARef, Georef).
        /// </summary>
        private static string GroupName(string fcPath)
        {
            var name = FcName(fcPath);
            // Splits on the last underscore, so A_B_Lithology gives Lithology and a name with no
            // underscore is returned unchanged.
            int under = name.LastIndexOf('_');
            return under >= 0 ? name[(under + 1)..] : name;
        }
    }
}
