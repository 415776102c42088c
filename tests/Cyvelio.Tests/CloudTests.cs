using System.Collections.ObjectModel;
using Cyvelio.Models;

namespace Cyvelio.Tests;

/// <summary>
/// Cloud connections and storage browsing (J23): the rules of the URLs and connection strings.
/// The tests of the data providers against the storage emulators are in CloudTests.Providers.cs.
/// </summary>
public partial class CloudTests
{
    [Fact]
    public void UrlSchemePicksTheConnectionOfItsKind()
    {
        var local = new LocalConnectionConfig();
        var aws = AwsConnectionConfig.BuildFromProfile(Guid.NewGuid(), "aws", "default");
        var azure = AzureConnectionConfig.BuildFromConnectionString(Guid.NewGuid(), "azure", "UseDevelopmentStorage=true");
        var connections = new ObservableCollection<ICloudConnectionConfig> { azure, aws, local };

        Assert.Same(local, CloudUtils.GuessCloudConnectionConfigFromUrl("file:///data/a.vds", connections));
        Assert.Same(aws, CloudUtils.GuessCloudConnectionConfigFromUrl("s3://bucket/a.vds", connections));
        Assert.Same(azure, CloudUtils.GuessCloudConnectionConfigFromUrl("https://acct.blob.core.windows.net/box/a.vds", connections));
        Assert.Null(CloudUtils.GuessCloudConnectionConfigFromUrl("ftp://host/a.vds", connections));
    }

    [Fact]
    public void AzureConnectionStringFollowsTheMethod()
    {
        var byString = AzureConnectionConfig.BuildFromConnectionString(Guid.NewGuid(), "a", "AccountName=acct;AccountKey=K");
        Assert.Equal("AccountName=acct;AccountKey=K", byString.GetConnectionString());

        var byKey = AzureConnectionConfig.BuildFromAccountNameAndKey(Guid.NewGuid(), "b", "acct", "K");
        Assert.Equal("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K;EndpointSuffix=core.windows.net", byKey.GetConnectionString());

        var bySas = AzureConnectionConfig.BuildFromSASUrl(Guid.NewGuid(), "c", "https://acct.blob.core.windows.net/box?sv=1&sig=abc");
        Assert.Equal("DefaultEndpointsProtocol=https;AccountName=acct;SharedAccessSignature=sv=1&sig=abc", bySas.GetConnectionString());
        Assert.Equal(string.Empty, AzureConnectionConfig.BuildFromSASUrl(Guid.NewGuid(), "d", "https://acct.blob.core.windows.net/box").GetConnectionString());
    }

    [Fact]
    public void VdsUrlAndConnectionStringFollowTheConnectionStringType()
    {
        var url = "https://acct.blob.core.windows.net/box/lines/a.vds";

        var (sasUrl, sasConnection) = CloudUtils.BuildVdsUrlAndConnectionString(url, "BlobEndpoint=https://acct.blob.core.windows.net;SharedAccessSignature=sv=1&sig=abc");
        Assert.Equal("azureSAS://acct.blob.core.windows.net/box/lines/a.vds", sasUrl);
        Assert.Equal("Suffix=?sv=1&sig=abc", sasConnection);

        var key = "DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K";
        Assert.Equal(("azure://box/lines/a.vds", key), CloudUtils.BuildVdsUrlAndConnectionString(url, key));

        Assert.Equal(("s3://bucket/my+line.vds", ""), CloudUtils.BuildVdsUrlAndConnectionString("s3://bucket/my line.vds/", null));
        Assert.Equal(("/data/a.vds", ""), CloudUtils.BuildVdsUrlAndConnectionString("file:///data/a.vds", null));
    }
}
