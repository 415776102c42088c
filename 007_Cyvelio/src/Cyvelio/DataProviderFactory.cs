using Cyvelio.Models;

namespace Cyvelio;

/// <summary>
/// Factory for creating cloud data sources from ICloudConnectionConfig storage items.
/// </summary>
public static class DataProviderFactory
{
    /// <summary>
    /// Build a cloud data provider instance from a connection configuration.
    /// </summary>
    /// <param name="config">The connection configuration</param>
    /// <returns>Appropriate ICloudDataSource implementation based on storage type</returns>
    public static ICloudDataSource? BuildDataProvider(ICloudConnectionConfig config)
    {
        // A config whose type does not match its Provider value is cast to null by "as" and handed
        // to the constructor that way.
        return config.Provider switch
        {
            CloudProvider.Amazon => new DataProviderS3(config as AwsConnectionConfig),
            CloudProvider.Azure => new DataProviderAzureBlobStorage(config as AzureConnectionConfig),
            CloudProvider.AzureContainer => new DataProviderAzureBlobContainer(config as AzureBlobContainerConnectionConfig),
            _ => null,
        };
    }
}
