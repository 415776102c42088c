using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Cyvelio.Models
{
    internal class LocalConnectionConfig : ICloudConnectionConfig
    {
        /// <summary>
        /// A Guid is generated once per instance, so Id stays the same across calls.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public CloudProvider Provider => CloudProvider.Local;
        public string Title => "LocalFileSystem";
        public string Description { get; set; }

        public Dictionary<string, string> ToDict()
        {
            // Returns null, unlike the other configs, so callers persisting configs must handle
            // it.
            return null;
        }

        public string GetConnectionString()
        {
            return "";
        }
        
        public bool IsConnected { get; set; }
    }
}
