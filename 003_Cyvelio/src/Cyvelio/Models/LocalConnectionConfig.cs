/*
 * A fixed entry for the local file system that carries no credentials. It returns an empty
 * connection string, returns null from ToDict and ignores writes to Description.
 */
using Cyvelio.GroundModel.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace Cyvelio.Models
{
    public class LocalConnectionConfig : ICloudConnectionConfig
    {
        /// <summary>
        /// Assigned once per instance, so Id stays the same between calls.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public CloudProvider Provider => CloudProvider.Local;

        public string Title => "LocalFileSystem";

        /// <summary>
        /// The setter discards any value, so Description always reads Local File System.
        /// </summary>
        public string Description { get => "Local File System"; set { } }

        public Dictionary<string, string> ToDict()
        {
            // Returns null rather than an empty dictionary, so callers must check for null.
            return null;
        }
        public string GetConnectionString()
        {
            return string.Empty;
        }
        public bool IsConnected { get; set; }
    }
}
