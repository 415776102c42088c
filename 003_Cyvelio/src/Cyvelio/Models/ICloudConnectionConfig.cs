/*
 * Describes a stored cloud storage connection: its provider kind, a Guid identity, display text, a
 * flat key-value form and a connection string. A factory builds a config from a provider, an id
 * and positional string arguments.
 */
using System.Collections.Generic;

namespace Cyvelio.Models
{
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

	public interface ICloudConnectionConfig
	{
		System.Guid Id { get; }

		CloudProvider Provider { get; }

		string Title { get; }

		string Description { get; set; }

		Dictionary<string, string> ToDict();

		string GetConnectionString();

		bool IsConnected { get; set; }
	}

	internal interface ICloudConnectionConfigFactory
	{
		ICloudConnectionConfig CreateCloudConnectionConfig(CloudProvider provider, System.Guid id, params string[] arguments);
	}
}
