/*
 * Builds an ICloudConnectionConfig from a provider, an id and positional string arguments whose
 * meaning depends on the provider. For Azure, the second argument is parsed as a connection method
 * name, which decides whether one or two further arguments are read. AWS and AzureBlobContainer
 * take a title and one value, a profile or a SAS URL respectively. Local and any other provider
 * value return null. Passing too few arguments throws IndexOutOfRangeException.
 */
using Cyvelio.Services;
using System;

namespace Cyvelio.Models
{
    internal class CloudConnectionConfigFactory : ICloudConnectionConfigFactory
    {
        public ICloudConnectionConfig CreateCloudConnectionConfig(CloudProvider provider, Guid id, params string[] arguments) {
            switch(provider)
            {
                //Azure:
                //Args 0: Title, Args 1: Connection Method ( ConnectionString, SASUrl, AccountNameandKey )
                //Args 2+: Connection parameters.
                case CloudProvider.Azure:
                    // This overload of Enum.Parse is case-sensitive and throws ArgumentException
                    // for a name that is not a member. A numeric string also parses, so "1" gives
                    // SASUrl.
                    var method = (AzureConnectionConfig.ConnectionMethod)Enum.Parse (typeof(AzureConnectionConfig.ConnectionMethod), arguments[1]);
                    var azureconfig = new AzureConnectionConfig(id, arguments[0], method);
                    switch (method)
                    {
                        case AzureConnectionConfig.ConnectionMethod.ConnectionString:
                            azureconfig.ConnectionString = arguments[2];
                            break;
                        case AzureConnectionConfig.ConnectionMethod.SASUrl:
                            azureconfig.ServiceUrl = arguments[2];
                            break;
                        case AzureConnectionConfig.ConnectionMethod.AccountNameAndKey:
                            azureconfig.AccountName = arguments[2];
                            // The account-key form needs four arguments: title, method, name and
                            // key.
                            azureconfig.AccountKey = arguments[3];
                            break;
                    }
                    return azureconfig;
                //AWS:
                //Args 0: Title
                //Args 1: Credentials Profile
                case CloudProvider.AWS:
                    // Example: ("Prod", "myprofile") gives title Prod and profile myprofile.
                    return new AwsConnectionConfig(id, arguments[0], arguments[1]);
                case CloudProvider.AzureBlobContainer:
                    // arguments[1] is the SAS URL; the constructor derives the container name from
                    // it.
                    return new AzureBlobContainerConnectionConfig(id, arguments[0], arguments[1]);
                default:
                    return null;
            }
        }
    }
}
