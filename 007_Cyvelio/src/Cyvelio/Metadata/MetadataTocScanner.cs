using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using System;
using System.Linq;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Threading.Tasks;
using System.IO;
using Autofac;

namespace Cyvelio.Metadata
{
    public static class MetadataTocScanner
    {
        public static Task<int> ScanActiveMapAsync()
        {
            var map = MapView.Active?.Map;
            // With no active map view the result is a completed task of zero, so callers can await
            // it without queuing work on MCT.
            return map != null ? ScanMapAsync(map) : Task.FromResult(0);
        }

        /// <summary>
        /// Walks the flattened layer list (including layers inside groups), and for
        /// each operational layer whose dataset has no metadata yet registers a record
        /// built by the first matching extractor, or a generic record otherwise.
        /// Runs on MCT and returns the number of records seeded.
        /// </summary>
        public static Task<int> ScanMapAsync(Map map)
        {
            // Services are resolved on the calling thread before queuing; only the layer walk runs
            // on MCT.
            var service = GroundModelModule.Container.Resolve<IMetadataService>();
            var extractors = GroundModelModule.Container.Resolve<System.Collections.Generic.IEnumerable<IMetadataExtractor>>();
            return QueuedTask.Run(() =>
            {
                if (map == null) return 0;
                var seeded = 0;
                foreach (var layer in map.GetLayersAsFlattenedList())
                {
                    // Group layers carry no dataset of their own, and basemap or other
                    // non-operational layers are not given records.
                    if (layer is GroupLayer || layer.MapLayerType != MapLayerType.Operational)
                        continue;
                    var key = ComputeDatasetKey(layer);
                    // A key starting with CIMPATH= comes from the layer URI fallback with no
                    // dataset behind it, so no record is seeded for it.
                    if (key.LayerUri.StartsWith("CIMPATH=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Both the live URI and the layer id are aliased before the existence check,
                    // so layers whose dataset already has a record still become resolvable by
                    // either form.
                    service.RegisterUriAlias(layer.URI, key);
                    service.RegisterUriAlias(DataServiceInfo.LayerIdFromLayer(layer), key);
                    // Two layers on the same gdb dataset share one key, so only the first one met
                    // in the walk seeds a record.
                    if (service.Get(key) != null)
                        continue;
                    var extractor = extractors?.FirstOrDefault(e => e.CanExtract(layer));

                    DatasetMetadata seed = null;
                    
                    if (extractor != null)
                        seed = extractor.Extract(layer);

                    // An extractor that matches but returns null falls back to the generic record,
                    // so every counted layer gets some record.
                    if (seed == null)
                    {
                        seed = new GenericMetadata() { CustomFields = new System.Collections.Generic.Dictionary<string, object>() };
                    }
                    // The count goes up even if EnsureMetadata finds a record already present, so
                    // the result is layers seeded here, not records created.
                    service.EnsureMetadata(key, _ => seed);
                    seeded++;
                }
                return seeded;
            });
        }
        /// <summary>
        /// Builds a unique metadata key from a layer's data connection.
        /// For File Geodatabase datasets this is:
        ///   fgdb_filename|fgdb_internal_feature_class_name
        /// e.g. "Survey.gdb|FeatureClassName"
        /// Two layers with the same name in different .gdb files get different keys.
        /// Falls back to the layer URI for non-gdb sources.
        /// </summary>
        public static string ComputeMetadataKey(Layer layer)
        {
            var dc = layer.GetDataConnection() as CIMStandardDataConnection;
            if (dc != null && !string.IsNullOrEmpty(dc.Dataset))
            {
                // WorkspaceConnectionString is e.g. "DATABASE=C:\geodb\Survey.gdb"
                var rawWorkspace = dc.WorkspaceConnectionString ?? "";
                // Strips the DATABASE= prefix; a string without it is taken as the path itself.
                var gdbPath = rawWorkspace.StartsWith("DATABASE=", StringComparison.OrdinalIgnoreCase)
                    ? rawWorkspace["DATABASE=".Length..]
                    : rawWorkspace;

                if (!string.IsNullOrEmpty(gdbPath))
                {
                    // Use the last path segment — the .gdb filename
                    var gdbFileName = gdbPath.Contains("://")
                        ? gdbPath.TrimEnd('/', '\\')
                        : Path.GetFileName(gdbPath.TrimEnd('\\', '/'));

                    // A path made only of separators trims to empty and falls through to the layer
                    // URI.
                    if (!string.IsNullOrEmpty(gdbFileName))
                        return $"{gdbFileName}|{dc.Dataset}";
                }
            }

            // Fallback for non-gdb sources (SDE, WMS, etc.)
            return layer.URI;
        }

        /// <summary>Builds the compound <see cref="DatasetKey"/> for a layer.</summary>
        public static DatasetKey ComputeDatasetKey(Layer layer) =>
            new DatasetKey(ComputeMetadataKey(layer));

        /// <summary>
        /// Resolves a layer URI to the canonical metadata key used for storage.
        /// When the layer is found in the active map, the URI is registered as an
        /// alias of its key; otherwise a key for the URI itself is returned.
        /// </summary>
        public static async Task<DatasetKey> ResolveKeyAsync(
            string layerUri, IMetadataService service)
        {
            var lookupUri = ToAliasLookupUri(layerUri);

            // Fast path: already canonical or a cached alias.
            var direct = service.ResolveToCanonical(new DatasetKey(lookupUri));
            // ResolveToCanonical returns a key with a different URI only when it knows an alias;
            // an unchanged URI means it must be looked up in the map.
            if (direct.LayerUri != lookupUri) return direct;

            // Slow path: scan the TOC on MCT.
            return await QueuedTask.Run(() =>
            {
                var layer = MapView.Active?.Map?.GetLayersAsFlattenedList()
                    .FirstOrDefault(l => l.URI == lookupUri);
                // A URI not found in the active map gets an unaliased key of its own, and nothing
                // is cached, so later calls scan again.
                if (layer == null) return new DatasetKey(lookupUri);

                var key = ComputeDatasetKey(layer);
                service.RegisterUriAlias(lookupUri, key);
                return key;
            });
        }

        // Pane event sites may report either the live layer URI
        // (MAPPING...feature_layer#id) or the CIM mapViewPath URI
        // (http://pro/featurelayer/?map=MyMap&layer=3). The latter is
        // reduced to "map/layer" for alias lookup; anything else is returned as is.
        private static string ToAliasLookupUri(string layerUri)
        {
            const string prefix = "http://pro/featurelayer/";
            if (layerUri == null ||
                !layerUri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return layerUri;

            var q = layerUri.IndexOf('?');
            if (q < 0) return layerUri;

            string map = null, layer = null;
            // Parameters without '=' are skipped; a repeated map or layer parameter keeps the last
            // value.
            foreach (var pair in layerUri[(q + 1)..].Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var name = Uri.UnescapeDataString(pair[..eq]);
                var value = Uri.UnescapeDataString(pair[(eq + 1)..]);
                if (name == "map") map = value;
                else if (name == "layer") layer = value;
            }

            // "?map=MyMap&layer=3" gives "MyMap/3"; if either part is missing the URI is returned
            // unchanged.
            return string.IsNullOrEmpty(map) || string.IsNullOrEmpty(layer)
                ? layerUri
                : $"{map}/{layer}";
        }

        /// <summary>
        /// Synchronously scans the active map's table of contents and seeds metadata for
        /// unseen layers. Returns the number of seeded records.
        /// </summary>
        public static int ScanActiveMap()
        {
            // Blocks until the MCT work finishes, so it must not be called from MCT itself.
            return ScanActiveMapAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
