using Cyvelio.GroundModel.Core.Models;
using System;

namespace Cyvelio.Models
{
    public class CloudConnectionConfigFactory : ICloudConnectionConfigFactory
    {
        /// <summary>
        /// The Factory method to create a new account.
        /// </summary>
        /// <param name="provider">The cloud provider of the account.</param>
        /// <param name="id">The unique identifier of the account.</param>
        /// <param name="arguments">The arguments to create the account.</param>
        /// <returns>The created account, or null if the cloud provider is not supported.</returns>
        public ICloudConnectionConfig CreateCloudConnectionConfig(CloudProvider provider, Guid id, params string[] arguments)
        {
            switch (provider)
            {
                case CloudProvider.Azure:
                    {
                        var connectionMethod = (AzureConnectionConfig.ConnectionMethod)Enum.Parse(typeof(AzureConnectionConfig.ConnectionMethod), arguments[1]);
                        var account = new AzureConnectionConfig(id, arguments[0], connectionMethod);
                        if (connectionMethod == AzureConnectionConfig.ConnectionMethod.ConnectionString)
                        {
                            account.ConnectionString = arguments[2];
                        }
                        else if (connectionMethod == AzureConnectionConfig.ConnectionMethod.SASUrl)
                        {
                            account.ServiceUrl = arguments[2];
                        }
                        else
                        {
                            account.AccountName = arguments[2];
                            account.AccountKey = arguments[3];
                        }
                        return account;
                    }

                case CloudProvider.AWS:
                    return new AwsConnectionConfig(id, arguments[0], arguments[1], arguments[2], arguments[3]);

                case CloudProvider.AzureBlobContainer:
                    return new AzureBlobContainerConnectionConfig(id, arguments[0], arguments[1]);
                case CloudProvider.Local:
                    // Local ignores the arguments.
                    return new LocalConnectionConfig { Id = id };
                default:
                    return null;
            }
        }
    }
}
