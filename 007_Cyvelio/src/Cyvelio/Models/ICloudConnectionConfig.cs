/*
 * Defines the contract shared by stored cloud connections, the factory that builds them from
 * positional string arguments, and the provider enum whose Description attributes supply display
 * names. Each config exposes a stable Guid, a title, a string map from ToDict and a
 * provider-specific connection string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Cyvelio.Models
{
    public interface ICloudConnectionConfig
    {
        Guid Id { get; }
        CloudProvider Provider { get; }
        string Title { get; }
        string Description { get; set; }
        Dictionary<string, string> ToDict();
        string GetConnectionString();
        /// <summary>
        /// Settable by callers and not derived from the config's other values.
        /// </summary>
        bool IsConnected { get; set; }
    }

    internal interface ICloudConnectionConfigFactory
    {
        ICloudConnectionConfig CreateCloudConnectionConfig(CloudProvider provider, Guid id, params string[] arguments);
    }

    public enum CloudProvider 
    {
        [System.ComponentModel.Description("Local Storage")]
        Local,
        [System.ComponentModel.Description("Amazon Web Services")]
        AWS, 
        [System.ComponentModel.Description("Microsoft Azure Storage Account")]
        Azure,
        [System.ComponentModel.Description("Microsoft Azure Blob Container")]
        AzureBlobContainer
    }
}
