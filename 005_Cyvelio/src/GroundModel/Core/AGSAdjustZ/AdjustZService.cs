/*
 * Adjusts a borehole dataset's Z to a reference raster surface and writes the result into a copied
 * output workspace. RunAsync resolves the input, gathers one keyed X/Y per wellhead, and samples
 * the raster once for all of them into a key-to-(X, Y, Z) cache. It then copies every related
 * item, optionally rebuilds a relationship class, and hands each copied adjustment target to
 * BoreholeGeometryWriter with that cache and a key selector. Cache keys and key selector must come
 * from the same WellheadSource so that rows find their wellhead, and both helpers switch on the
 * same two source types. Per-item failures become warnings, and cancellation is checked between
 * phases and per item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Cyvelio.GroundModel.Core;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ
{
    public sealed class AdjustZService : IAdjustZService
    {
        /// <summary>
        /// Used during sampling to read metadata and keyed rows, then shared with the geometry
        /// writer for the rewrite phase.
        /// </summary>
        private readonly IFeatureClassEditor _editor;
        private readonly ICopyWorker _copyWorker;
        private readonly ResolverFactory _resolverFactory;

        /// <summary>
        /// Uses a default ResolverFactory; the three-argument overload lets a caller supply another
        /// factory.
        /// </summary>
        public AdjustZService(IFeatureClassEditor editor, ICopyWorker copyWorker)
            : this(editor, copyWorker, new ResolverFactory())
        { }

        public AdjustZService(IFeatureClassEditor editor, ICopyWorker copyWorker, ResolverFactory resolverFactory)
        {
            _editor = editor;
            _copyWorker = copyWorker;
            _resolverFactory = resolverFactory;
        }

        public async Task<AdjustZResult> RunAsync(AdjustZRequest request, IProgress<string> progress, CancellationToken ct)
        {
            // A null from the factory means no resolver recognised the path, so the run stops
            // before any raster read or copy.
            var resolved = _resolverFactory.Resolve(request.LocaFeatureClassPath)
                ?? throw new UnrecognisedInputException(
                    $"Input feature class {request.LocaFeatureClassPath} did not match any known shape (must end in _LOCA, have a _Logs companion, or have HasZ=true).");

            progress?.Report($"Detected: {resolved.Description}");
            ct.ThrowIfCancellationRequested();

            // The sample positions are in the input feature class's coordinates, so its spatial
            // reference is what the raster read is given for them.
            var outputFcSr = _editor.GetMetadata(request.LocaFeatureClassPath).SpatialReference;

            // Duplicate-key warnings from enumeration start the run's warning list.
            var (samples, preSampleWarnings) = EnumerateSampleRequests(resolved);
            var warnings = new List<AdjustZWarning>(preSampleWarnings);

            progress?.Report($"Sampling reference surface at {samples.Count} positions...");

            // Single batched raster read for all wellheads.
            var bulkPositions = samples.Select(s => new Coordinate2D(s.X, s.Y)).ToList();
            // Keyed by the same strings the key selector later builds; each entry keeps the X/Y it
            // was sampled at for the writer's drift check, and a null Z for positions off the
            // raster.
            var surfaceCache = new Dictionary<string, (double FcX, double FcY, double? Z)>(samples.Count);
            int outsideCount = 0;

            var (rasterDir, rasterName) = SplitRasterPath(request.RasterDatasetPath);
            using (var rasterConn = new RasterConnection(rasterDir, rasterName))
            {
                // Results are read back by index i, so the loop relies on one result per position,
                // in the order of bulkPositions; band index 0 is passed.
                var sampled = RasterGetSamples.getRasterSamplesAtPoints(
                    rasterConn.rasterDataset, 0, bulkPositions, outputFcSr);

                for (int i = 0; i < samples.Count; i++)
                {
                    var wh = samples[i];
                    // A null sample counts as outside the raster; the cached Z stays null and the
                    // writer substitutes 0 later.
                    if (sampled[i] is null)
                    {
                        surfaceCache[wh.Key] = (wh.X, wh.Y, null);
                        warnings.Add(new AdjustZWarning(wh.Key, "outside raster extent — Z = 0"));
                        outsideCount++;
                    }
                    else
                    {
                        surfaceCache[wh.Key] = (wh.X, wh.Y, sampled[i].z);
                    }
                }
            }

            progress?.Report($"Phase 2: {samples.Count - outsideCount} sampled, {outsideCount} outside raster");
            ct.ThrowIfCancellationRequested();

            // --- copy the input set, capture output paths
            var copiedPaths = new List<(string outputPath, RelatedItemKind kind)>();
            // Stays empty when no copied item matches; when several match, the last one copied
            // wins.
            string outputLocaPath = "";

            foreach (var item in resolved.ItemsToCopy)
            {
                ct.ThrowIfCancellationRequested();
                var itemName = Path.GetFileName(item.Path);
                // The copy keeps the source item's name, which is how the rewrite phase matches
                // targets to their copies by file name.
                var dstPath = $"{request.OutputWorkspacePath}/{itemName}";
                progress?.Report($"Copying {itemName}...");

                var err = await _copyWorker.CopyAsync(item.Path, dstPath, item.Kind, overwrite: true, ct);
                if (err is not null)
                {
                    warnings.Add(new AdjustZWarning(null, $"Copy failed for {itemName}: {err}"));
                    // A failed copy is left out of copiedPaths, which means the rewrite below finds no
                    // output for it and silently skips it.
                    continue;
                }
                copiedPaths.Add((dstPath, item.Kind));
                // An item counts as the output LOCA if it is the requested input itself or its
                // name ends in _LOCA with exact case.
                if (item.Path.Equals(request.LocaFeatureClassPath, StringComparison.OrdinalIgnoreCase)
                    || itemName.EndsWith("_LOCA", StringComparison.Ordinal))
                {
                    outputLocaPath = dstPath;
                }
            }

            progress?.Report($"Phase 3: {copiedPaths.Count} items copied");

            // --- rebuild the LOCA<->Geology relationship class
            if (resolved.RelationshipClass is { } relSpec)
            {
                // Runs only when the resolver supplied a relationship spec; a failure is kept as a
                // warning and the geometry rewrite still runs.
                progress?.Report($"Ensuring relationship class {relSpec.Name}...");
                var relErr = await _copyWorker.EnsureRelationshipClassAsync(
                    targetGdbPath: request.OutputWorkspacePath,
                    relationshipClassName: relSpec.Name,
                    originFcName: relSpec.OriginFcName,
                    destinationFcName: relSpec.DestinationFcName,
                    originKeyField: relSpec.OriginKeyField,
                    destinationKeyField: relSpec.DestinationKeyField,
                    ct);
                if (relErr is not null)
                {
                    warnings.Add(new AdjustZWarning(null, $"Relationship-class rebuild failed: {relErr}"));
                }
            }

            // --- rewrite geometry in each geometry-bearing item
            var outputPathByName = copiedPaths.ToDictionary(
                c => Path.GetFileName(c.outputPath), c => c.outputPath,
                StringComparer.OrdinalIgnoreCase);

            // Built once from the same source that produced the cache keys, so rows in every
            // target are keyed the same way.
            var keySelector = BuildKeySelector(resolved.WellheadSource);
            var geometryWriter = new BoreholeGeometryWriter(_editor);

            foreach (var inputPath in resolved.AdjustmentTargets)
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileName(inputPath);
                // Targets are input paths; a target with no copied counterpart is skipped here.
                if (!outputPathByName.TryGetValue(name, out var outputPath))
                    continue;

                progress?.Report($"Rewriting geometry in {name}...");
                var fcWarnings = geometryWriter.RewriteFc(outputPath, surfaceCache, keySelector, ct);
                warnings.AddRange(fcWarnings);
            }

            // LocaCountTotal counts sample positions, which under ByRowXY are unique X/Y pairs
            // rather than LOCA rows.
            return new AdjustZResult(
                OutputLocaFeatureClassPath: outputLocaPath,
                CopiedFeatureClassPaths: copiedPaths.Select(c => c.outputPath).ToList(),
                Warnings: warnings,
                LocaCountTotal: samples.Count,
                LocaCountOutsideRaster: outsideCount);
        }

        // ------------------- helpers -------------------

        private (List<(string Key, double X, double Y)> Samples, List<AdjustZWarning> Warnings)
            EnumerateSampleRequests(ResolvedAdjustZInput resolved)
        {
            var samples = new List<(string Key, double X, double Y)>();
            var warnings = new List<AdjustZWarning>();

            // Yields one sample per distinct key in first-seen order; these keys become the
            // surfaceCache keys.
            switch (resolved.WellheadSource)
            {
                case WellheadByField byField:
                    // Duplicates are detected ignoring case; the first row wins and each later one
                    // adds a warning.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in _editor.ReadKeyedXYRows(byField.FcPath, byField.KeyField))
                    {
                        if (!seen.Add(row.Key))
                        {
                            warnings.Add(new AdjustZWarning(row.Key, $"Duplicate {byField.KeyField} — only first occurrence used"));
                            continue;
                        }
                        samples.Add((row.Key, row.X, row.Y));
                    }
                    break;

                case WellheadByRowXY:
                    // Composite key "X,Y" formatted with G17 — BuildKeySelector must build the
                    // matching key from the row's own shape. Two reads agree because
                    // the format string is identical and IEEE round-trips are deterministic.
                    var uniqueXy = new HashSet<string>(StringComparer.Ordinal);
                    // Every adjustment target is scanned, so a position shared by several feature
                    // classes is sampled once; e.g. X=1.5, Y=2 gives key "1.5,2".
                    foreach (var path in resolved.AdjustmentTargets)
                    {
                        foreach (var xy in _editor.ReadAllRowXY(path))
                        {
                            var key = $"{xy.X:G17},{xy.Y:G17}";
                            if (uniqueXy.Add(key))
                                samples.Add((key, xy.X, xy.Y));
                        }
                    }
                    break;

                default:
                    // Any other WellheadSource subclass throws; BuildKeySelector mirrors this
                    // switch.
                    throw new InvalidOperationException($"Unknown WellheadSource: {resolved.WellheadSource.GetType().Name}");
            }

            return (samples, warnings);
        }

        /// <summary>
        /// ByField reads the key column from the row's values, mapping null to an empty key;
        /// ByRowXY formats the row's own point with G17 and throws for rows whose shape is not a
        /// MapPoint.
        /// </summary>
        private static Func<RowContext, string> BuildKeySelector(WellheadSource source)
        {
            return source switch
            {
                WellheadByField byField => r => r.Values[byField.KeyField]?.ToString() ?? "",
                WellheadByRowXY        => r => $"{(!(r.CurrentShape is MapPoint m) ? throw new InvalidOperationException("ByRowXY requires Point geometry rows") : m).X:G17},{m.Y:G17}",
                _                       => throw new InvalidOperationException($"Unknown WellheadSource: {source.GetType().Name}")
            };
        }

        /// <summary>
        /// E.g. "C:/dem/surface.tif" gives ("C:/dem", "surface.tif"); a null directory, as for a
        /// root path, becomes an empty string.
        /// </summary>
        private static (string Directory, string DatasetName) SplitRasterPath(string fullPath)
        {
            var dir = Path.GetDirectoryName(fullPath) ?? "";
            var name = Path.GetFileName(fullPath);
            return (dir, name);
        }
    }
}
