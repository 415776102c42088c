/*
 * Describes cloud storage connections: the provider kinds with display labels, and the interface
 * each connection config implements. That interface supplies an id, a title, an editable
 * description, a connected flag, a dictionary form and a connection string.
 */
using System;
using System.ComponentModel;
using System.Text.Json;

namespace Cyvelio.Models;

public enum AwsConnectionMethod { Profile, Credentials }

public enum CloudProvider
{
    [Description("Local Storage")]
    Local,
    [Description("Amazon Web Services")]
    AWS,
    [Description("Microsoft Azure Storage Account")]
    Azure,
    [Description("Microsoft Azure Blob Container")]
    AzureBlobContainer,
    [Description("Disconnected")]
    Disconnected,

    // Names used by other callers for the same providers
    File = Local,
    /// <summary>
    /// An alias compares equal to its target, so Enum.Parse of "Amazon" yields AWS, and a switch
    /// cannot list both Amazon and AWS as cases.
    /// </summary>
    Amazon = AWS,
    AwsS3 = AWS,
    AzureContainer = AzureBlobContainer
}

public interface ICloudConnectionConfig
{
    Guid Id { get; }
    CloudProvider Provider { get; }
    string Title { get; }
    string Description { get; set; }
    Dictionary<string, string> ToDict();
    string GetConnectionString();
    bool IsConnected { get; set; }
}
