/*
 * Keeps dataset metadata in memory, keyed by DatasetKey, and stores it through the ground-model
 * module. A lookup tries the key as given, then an alias registered for the key's LayerUri, so
 * several layers can reach one record. Set marks the project dirty; Save hands the map to the
 * module and Load replaces it wholesale, each raising the static MetadataChanged event.
 */
using ArcGIS.Desktop.Core;
using Cyvelio.Toolbar;
using System;
using System.Collections.Generic;

namespace Cyvelio.Metadata
{
    public class MetadataService : IMetadataService
    {
        /// <summary>
        /// Static, so listeners hear changes from any instance.
        /// </summary>
        public static event Action MetadataChanged;

        public static void RaiseMetadataChanged()
        {
            MetadataChanged?.Invoke();
        }

        private readonly Dictionary<DatasetKey, DatasetMetadata> _metadataMap = new Dictionary<DatasetKey, DatasetMetadata>();
        private readonly Dictionary<string, DatasetKey> _uriToKey = new Dictionary<string, DatasetKey>();

        public MetadataService()
        {
            // With no open project the maps start empty until Load is called.
            if (Project.Current != null)
            {
                Load();
            }
        }

        Dictionary<DatasetKey, DatasetMetadata> IMetadataService.GetAll()
        {
            // Returns the live dictionary rather than a copy; changes made through it skip key
            // resolution and the dirty flag.
            return _metadataMap;
        }

        public void EnsureMetadata(DatasetKey key, Func<DatasetKey, DatasetMetadata> defaultFactory)
        {
            // The factory's result is stored only when no metadata exists for the key yet.
            if (HasMetadata(key))
                return;
            // The factory receives the key as passed, while Set stores the result under its
            // canonical form.
            var metadata = defaultFactory(key);
            Set(key, metadata);
        }

        public bool HasMetadata(DatasetKey key)
        {
            return _metadataMap.ContainsKey(ResolveToCanonical(key));
        }

        public DatasetMetadata Get(DatasetKey key)
        {
            var canonical = ResolveToCanonical(key);
            return _metadataMap.TryGetValue(canonical, out var metadata) ? metadata : null;
        }

        public void Set(DatasetKey key, DatasetMetadata metadata)
        {
            var canonical = ResolveToCanonical(key);
            _metadataMap[canonical] = metadata;
            Project.Current.SetDirty(true);
        }

        public void RegisterUriAlias(string uri, DatasetKey canonicalKey)
        {
            // A later registration for the same URI replaces the earlier target.
            _uriToKey[uri] = canonicalKey;
        }

        /// <summary>
        /// Example: key K whose LayerUri U is aliased to C resolves to C unless K itself is already
        /// stored; with neither, K is returned and Set stores under K.
        /// </summary>
        public DatasetKey ResolveToCanonical(DatasetKey key)
        {
            if (_metadataMap.ContainsKey(key))
                return key;

            if (_uriToKey.TryGetValue(key.LayerUri, out var canonical))
                return canonical;

            return key;
        }

        public void Save()
        {
            GroundModelModule.Current?.UpdateMetadata(_metadataMap);
            MetadataChanged?.Invoke();
        }

        public void Load()
        {
            // Unlike Save, this dereferences GroundModelModule.Current directly, so the module
            // must exist.
            var stored = GroundModelModule.Current.GetMetadata();

            _metadataMap.Clear();
            // Aliases are dropped as well and must be registered again after every load.
            _uriToKey.Clear();

            foreach (var entry in stored)
            {
                _metadataMap[entry.Key] = entry.Value;
            }

            MetadataChanged?.Invoke();
        }

        public void Clear()
        {
            // Only the metadata map is emptied; registered aliases remain.
            _metadataMap.Clear();
        }
    }
}
