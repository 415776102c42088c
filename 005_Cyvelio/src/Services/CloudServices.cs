/*
 * Keeps cloud connection configs in one dictionary keyed by the id's string form. The constructor
 * seeds the local entry and then merges the stored file over it. Add, Remove, Connect and
 * SetDefault only change memory and raise ServiceChanged; the file changes only when a caller
 * invokes Save. CloudLookupService is a separate per-URL registry of which config opened a URL.
 */
using Cyvelio.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Cyvelio.Services
{
    /// <summary>
    /// Holds the saved cloud connections keyed by their id, and the default one. Save writes them
    /// (each config's ToDict, so secrets a config leaves out of ToDict stay unsaved) to a JSON
    /// file in the user's application data folder; the service reads that file when created.
    /// </summary>
    public class CloudConnectionService : ICloudConnectionService
    {
        /// <summary>
        /// Static, so every instance reads and writes the same file; it must be set before
        /// constructing a service for Load to use it.
        /// </summary>
        public static string StorePath { get; set; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvelio", "CloudConnections.json");

        /// <summary>
        /// May hold an id that is not in Connections, because Load takes it from the file
        /// unchecked; GetDefault then returns null.
        /// </summary>
        private string _defaultId;

        public IDictionary<string, ICloudConnectionConfig> Connections { get; set; } = new Dictionary<string, ICloudConnectionConfig>();

        public event EventHandler<ServiceChangedEventArgs> ServiceChanged;

        public CloudConnectionService()
        {
            // The local file system is always there to copy from and to; it is not stored.
            var local = new LocalConnectionConfig();
            Connections[local.Id.ToString()] = local;
            // Runs after the local entry is added, so a stored entry under the same key replaces
            // it.
            Load();
        }

        public void Add(ICloudConnectionConfig config)
        {
            // An existing entry with the same id is replaced, and the event fires either way.
            Connections[config.Id.ToString()] = config;
            OnChanged(true, $"Connection '{config.Title}' added.");
        }

        public void Remove(ICloudConnectionConfig config)
        {
            Connections.Remove(config.Id.ToString());
            // Clearing the id keeps a later Save from writing a default that names a removed
            // connection.
            if (_defaultId == config.Id.ToString()) _defaultId = null;
            OnChanged(true, $"Connection '{config.Title}' removed.");
        }

        public void Save()
        {
            // A config whose ToDict returns null is left out of the file; ToDict is called twice
            // for each one kept.
            var saved = new Dictionary<string, object>
            {
                ["Default"] = _defaultId,
                ["Connections"] = Connections
                    .Where(kvp => kvp.Value.ToDict() is not null)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToDict())
            };
            // Creates the Cyvelio folder on first save; an existing folder is left as is.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, JsonSerializer.Serialize(saved));
        }

        public void Connect(ICloudConnectionConfig config)
        {
            // Compares by Id, so exactly the matching stored config becomes connected; if config
            // is not stored, all end up disconnected.
            foreach (var c in Connections.Values) c.IsConnected = c.Id == config.Id;
            OnChanged(true, $"Connected to '{config.Title}'.");
        }

        public ICloudConnectionConfig GetDefault()
        {
            return _defaultId is not null && Connections.TryGetValue(_defaultId, out var config) ? config : null;
        }

        public void SetDefault(ICloudConnectionConfig config)
        {
            // A null config clears the default, and the message then shows an empty title.
            _defaultId = config?.Id.ToString();
            OnChanged(true, $"Default connection set to '{config?.Title}'.");
        }

        private void OnChanged(bool status, string message)
        {
            ServiceChanged?.Invoke(this, new ServiceChangedEventArgs { Status = status, Message = message });
        }

        private void Load()
        {
            if (!File.Exists(StorePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(StorePath));
            // A JSON null or a non-string Default leaves _defaultId as it was.
            if (doc.RootElement.TryGetProperty("Default", out var def) && def.ValueKind == JsonValueKind.String)
                _defaultId = def.GetString();
            if (!doc.RootElement.TryGetProperty("Connections", out var connections)) return;
            // A non-Guid entry name or a non-string value throws here, and so does the
            // constructor.
            foreach (var entry in connections.EnumerateObject())
            {
                var dict = entry.Value.Deserialize<Dictionary<string, string>>();
                var config = FromDict(Guid.Parse(entry.Name), dict);
                if (config is not null) Connections[entry.Name] = config;
            }
        }

        private static ICloudConnectionConfig FromDict(Guid id, Dictionary<string, string> d)
        {
            // A missing key reads as an empty string, so a missing Provider makes Enum.Parse
            // throw.
            string Get(string key) => d.TryGetValue(key, out var v) ? v : "";
            switch (Enum.Parse<CloudProvider>(Get("Provider")))
            {
                case CloudProvider.AWS:
                    // An entry with no profile is an access-key connection, whose keys are not saved: it is not restored.
                    return string.IsNullOrEmpty(Get("Profile")) ? null : AwsConnectionConfig.BuildFromProfile(id, Get("Title"), Get("Profile"), description: Get("Description"));
                case CloudProvider.AzureBlobContainer:
                    return new AzureBlobContainerConnectionConfig(id, Get("Title"), Get("SasUrl")) { Description = Get("Description") };
                case CloudProvider.Azure:
                    // Any parsed method other than the two named falls back to account name and
                    // key.
                    return Enum.Parse<AzureConnectionConfig.ConnectionMethod>(Get("ConnectionMethod")) switch
                    {
                        AzureConnectionConfig.ConnectionMethod.StorageAccountConnectionString =>
                            AzureConnectionConfig.BuildFromConnectionString(id, Get("Title"), Get("StorageAccountConnectionString"), Get("Description")),
                        AzureConnectionConfig.ConnectionMethod.SharedAccessSignatureUrl =>
                            AzureConnectionConfig.BuildFromSASUrl(id, Get("Title"), Get("ServiceUrl"), Get("Description")),
                        _ => AzureConnectionConfig.BuildFromAccountNameAndKey(id, Get("Title"), Get("AccountName"), Get("AccountKey"), Get("Description")),
                    };
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Remembers which connection a URL was opened with, so that readers can find its credentials.
    /// </summary>
    public class CloudLookupService : ICloudLookupService
    {
        private readonly Dictionary<string, ICloudConnectionConfig> _byUrl = new();

        /// <summary>
        /// Registering the same URL again replaces its config; lookups need the exact same string.
        /// </summary>
        public void Register(string url, ICloudConnectionConfig config) => _byUrl[url] = config;

        public ICloudConnectionConfig Lookup(string url) => _byUrl.TryGetValue(url, out var config) ? config : null;

        public void Clear() => _byUrl.Clear();
    }
}
