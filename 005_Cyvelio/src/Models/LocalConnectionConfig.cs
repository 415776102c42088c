/*
 * Represents the local file system as a connection with fixed values. Its title and description
 * are constant, it has no connection string, and its Id is new for each instance.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio.Models
{
    public class LocalConnectionConfig : ICloudConnectionConfig
    {
        /// <summary>
        /// Generated once per instance, so two reads compare equal.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public CloudProvider Provider => CloudProvider.Local;

        public string Title { get { return "LocalFileSystem"; } }
        
        /// <summary>
        /// The setter ignores its value, so Description always reads back the constant.
        /// </summary>
        public string Description { get { return "Local File System"; } set { } }
        
        public Dictionary<string, string> ToDict()
        {
            // Returns null rather than an empty dictionary.
            return null;
        }

        public string GetConnectionString()
        {
            // The local file system needs no connection text.
            return string.Empty;
        }

        public bool IsConnected { get; set ; }
    }
}
