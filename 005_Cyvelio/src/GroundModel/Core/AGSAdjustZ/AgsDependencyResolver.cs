using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArcGIS.Core.Data;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ
{
    /// <summary>
    /// Resolves AGS-pattern hole clusters: any feature class whose name ends
    /// in <c>_LOCA</c> drives the whole LOCA + lithology cluster.
    /// </summary>
    public sealed class AgsDependencyResolver : IAdjustZDependencyResolver
    {
        /// <remarks>
        /// Returns <c>null</c> when the input name has no <c>_LOCA</c> suffix.
        /// The factory then falls through to the next resolver in its chain.
        /// </remarks>
        public ResolvedAdjustZInput? TryResolve(string inputFcPath)
        {
            var (gdbPath, fcName) = SplitGdbPath(inputFcPath);

            if (!fcName.EndsWith("_LOCA", StringComparison.OrdinalIgnoreCase))
                return null;

            // "ABC_LOCA" gives the stem "ABC", and every item whose name starts with "ABC" is
            // taken as part of the cluster, including the LOCA class itself.
            var stem = fcName[..^"_LOCA".Length];
            var items = EnumerateStemPrefixedItems(gdbPath, stem);

            // Only feature classes are rewrite targets. Tables are copied but their geometry is
            // never changed.
            var fcPaths = items.Where(r => r.Kind == RelatedItemKind.FeatureClass)
                               .Select(r => r.Path)
                               .ToList();

            // Pass LOCA_ID explicitly — geology may also have a LOCA_ID FK.
            return new ResolvedAdjustZInput(
                Description: $"AGS cluster '{stem}' ({items.Count} siblings)",
                ItemsToCopy: items,
                AdjustmentTargets: fcPaths,
                WellheadSource: new WellheadByField(inputFcPath, "LOCA_ID"),
                RelationshipClass: null);
        }

        /// <summary>
        /// Lists every FC and table in <paramref name="gdbPath"/> whose name starts
        /// with <paramref name="stem"/> but not with a longer <c>_LOCA</c> stem, sorted by full path.
        /// </summary>
        public static IReadOnlyList<RelatedItem> EnumerateStemPrefixedItems(string gdbPath, string stem)
        {
            using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
            var list = new List<RelatedItem>();
            foreach (var fcDef in geodatabase.GetDefinitions<FeatureClassDefinition>())
            {
                using (fcDef)
                {
                    var name = fcDef.GetName();
                    if (name.StartsWith(stem, StringComparison.Ordinal))
                        list.Add(new RelatedItem($"{gdbPath}/{name}", RelatedItemKind.FeatureClass));
                }
            }
            foreach (var tDef in geodatabase.GetDefinitions<TableDefinition>())
            {
                using (tDef)
                {
                    var name = tDef.GetName();
                    if (name.StartsWith(stem, StringComparison.Ordinal))
                    {
                        // Skip tables that are actually FCs (rare edge — defined into both buckets).
                        if (list.Any(r => string.Equals(Path.GetFileName(r.Path), name, StringComparison.Ordinal)))
                            continue;
                        list.Add(new RelatedItem($"{gdbPath}/{name}", RelatedItemKind.Table));
                    }
                }
            }
            var longerStems = list.Select(r => Path.GetFileName(r.Path))
                                  .Where(n => n.EndsWith("_LOCA", StringComparison.OrdinalIgnoreCase))
                                  .Select(n => n[..^"_LOCA".Length])
                                  .Where(s => s.Length > stem.Length)
                                  .ToList();
            list.RemoveAll(r => longerStems.Any(s => Path.GetFileName(r.Path).StartsWith(s, StringComparison.Ordinal)));
            list.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            return list;
        }

        // ------------------- helpers -------------------

        /// <summary>
        /// Splits <c>&lt;gdb&gt;.gdb/&lt;fcName&gt;</c> into its two parts using
        /// the <c>.gdb</c> suffix as the cut point.
        /// </summary>
        internal static (string GdbPath, string FcName) SplitGdbPath(string fcPath)
        {
            int gdbEnd = fcPath.IndexOf(".gdb", StringComparison.OrdinalIgnoreCase);
            if (gdbEnd < 0)
                throw new ArgumentException($"Not a file geodatabase path: {fcPath}", nameof(fcPath));
            int cutAt = gdbEnd + ".gdb".Length;

            if (cutAt >= fcPath.Length)
                throw new ArgumentException($"No feature class name after .gdb: {fcPath}", nameof(fcPath));

            var gdbPath = fcPath[..cutAt];
            // Skips one separator character and then trims any further slashes. For example,
            // "C:/a.gdb//ABC_LOCA" gives ("C:/a.gdb", "ABC_LOCA").
            var fcName  = fcPath[(cutAt + 1)..].TrimStart('/', '\\');
            return (gdbPath, fcName);
        }
    }
}
