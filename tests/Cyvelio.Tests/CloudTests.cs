/*
 * Drives the cloud panes end to end: each test builds a view model (connection list, storage
 * browser, VDS copy or feature-class copy), runs its commands and checks the saved store, the
 * provider's objects or the copied files. Copy commands queue jobs on the shared job manager;
 * RunJob runs a command under a UI-like synchronization context, waits for the new work item's
 * task and then for the host's worker, so the assertions see finished edits. xUnit builds one
 * instance per test, so each test gets its own temp directory, and the constructor makes sure the
 * core services are started before any Resolve. The last tests check URL-scheme matching and
 * connection-string building without touching any storage.
 */
using System.Collections.ObjectModel;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.Models;
using Cyvelio.Services;
using Cyvelio.UI;

namespace Cyvelio.Tests;

/// <summary>
/// Cloud connections and storage browsing and VDS copies between local disk, S3 and Azure,
/// from their panes' view models against the storage emulators (StorageEmulators);
/// then the rules of the URLs and connection strings. The data providers alone are tested in
/// CloudTests.Providers.cs. The module tests start and stop GroundModelCore, whose services these
/// tests use, so they run apart (one collection).
/// </summary>
[Collection("Licence server")]
public partial class CloudTests : IClassFixture<StorageEmulators>, IDisposable
{
    /// <summary>
    /// Each test's SEG-Y, VDS and geodatabase files go into this fresh directory, which Dispose
    /// removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cloud-").FullName;

    /// <summary>
    /// A static constructor runs once before the class is first used, so all tests here write to
    /// and read back from this one file; the N format gives the Guid as 32 hex digits with no
    /// dashes.
    /// </summary>
    static CloudTests()
    {
        // The connections these tests save go to a file of their own.
        CloudConnectionService.StorePath = Path.Combine(Path.GetTempPath(), $"cyvelio-connections-{Guid.NewGuid():N}.json");
    }

    /// <summary>
    /// The panes and providers take their services and logger from GroundModelCore, which the
    /// module starts (and disposes when it stops).
    /// </summary>
    public CloudTests()
    {
        // Resolve on a core that a module test has disposed throws ObjectDisposedException; that
        // case falls through to initialize, like a core that was never started.
        try
        {
            // A registered logger means the core is already running, so it is not started twice.
            if (GroundModelCore.Resolve<Microsoft.Extensions.Logging.ILogger>() is not null)
                return;
        }
        catch (ObjectDisposedException)
        {
        }
        // Reached when no logger is registered or the core was disposed.
        GroundModelCore.initialize(null, null);
    }

    /// <summary>
    /// The recursive delete throws if a file is still open, so the tests dispose their geodatabases
    /// before they end.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The emulator's account as a storage account connection string gives it: name and key, no
    /// endpoint of its own (the emulator serves http).
    /// </summary>
    private static AzureConnectionConfig AzureAccount()
    {
        // A new Guid on each call gives every test its own connection id, so an Add in one test
        // never meets another test's entry.
        return AzureConnectionConfig.BuildFromConnectionString(Guid.NewGuid(), "account",
            $"DefaultEndpointsProtocol=http;AccountName={Emulator("CYVELIO_AZURE_ACCOUNT")};AccountKey={Emulator("CYVELIO_AZURE_KEY")};EndpointSuffix=core.windows.net");
    }

    private string MakeVds()
    {
        // Each test that needs a volume converts its own SEG-Y cube, written into the test
        // directory.
        var segy = SegyFile.Write(Path.Combine(_dir, "cube.sgy"), SegyFile.Cube());
        var vds = Path.Combine(_dir, "cube.vds");
        // The positional arguments are passed as the converter takes them; only the input list and
        // the output path depend on the test.
        var result = SegyInterop.Utils.ConvertSegyToVds([segy], vds, false, null, "", 2, "none", 0, false, 0, 1, false,
            "inlinenumber", "ms", "", false, false, "", false);
        // On failure the result's errorOrResult text becomes the assertion message.
        Assert.True(result.isSuccess, result.errorOrResult);
        return vds;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms for at most 60 s; the loop ends quietly at the deadline and the Assert
        // below reports it, so a stuck job fails the test instead of hanging it.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // The condition is checked once more, so one that turns true right at the deadline still
        // passes.
        Assert.True(condition());
    }

    /// <summary>
    /// The host runs commands on its UI thread, whose context the job queue reports back to; here
    /// each callback runs on a pool thread with this context current.
    /// </summary>
    private sealed class UiContext : SynchronizationContext
    {
        /// <summary>
        /// Post hands the callback to the thread pool instead of a UI thread and makes this context
        /// current there, so awaits inside the callback continue through the same context.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            SetSynchronizationContext(this);
            d(state);
        });

        /// <summary>
        /// Copies share this one instance, since the context holds no state of its own.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// Runs a pane's command and waits for the job it queues, and for the edits that job left on the
    /// host's worker; null when no job is queued (within the wait, for a command that queues it
    /// later).
    /// </summary>
    private static async Task<JobInfo?> RunJob(Action command, int waitSeconds = 0)
    {
        // The same job manager the panes queue their copy jobs on.
        var jobs = GroundModelCore.Resolve<IJobManager>();
        // The count before the command is the baseline; a job counts as queued only once WorkItems
        // grows past it.
        var before = jobs.WorkItems.Count;
        var context = SynchronizationContext.Current;
        // The command runs with UiContext current, so whatever it captures as its UI context posts
        // to pool threads.
        SynchronizationContext.SetSynchronizationContext(new UiContext());
        try
        {
            command();
        }
        finally
        {
            // Restored in finally, so a command that throws does not leave the test thread on
            // UiContext.
            SynchronizationContext.SetSynchronizationContext(context);
        }
        // With the default waitSeconds of 0 the loop never runs, so only a job queued during the
        // command is seen; the feature-class test passes 60 because its job is queued later.
        var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
        while (jobs.WorkItems.Count == before && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // No new work item by the deadline means the command queued nothing, as with the Skip and
        // Cancel options in the S3 test.
        if (jobs.WorkItems.Count == before)
            return null;
        // The newest work item is taken as this command's job.
        var job = jobs.WorkItems.Last();
        // The job's Task can be set after its item appears, so it is awaited only once it is
        // there.
        await WaitUntil(() => job.Task is not null);
        // Callers read the outcome afterwards from the job's State.
        await job.Task;
        // An empty QueuedTask runs after whatever the job left on the host's worker queue, so
        // awaiting it means those edits are done.
        await QueuedTask.Run(() => { });
        return job;
    }

    [Fact]
    public void ConnectionsPaneSetsTheDefaultAndDeletesWhatTheDialogSaved()
    {
        // The pane resolves this same service, so its commands and the saves below act on one
        // store.
        var service = GroundModelCore.Resolve<ICloudConnectionService>();
        var pane = new CloudLoginDockPaneViewModel();
        // What the connection dialog saves: two new connections, then the second edited (same id).
        var aws = AwsConnectionConfig.BuildFromProfile(Guid.NewGuid(), "survey", "survey");
        var azure = AzureConnectionConfig.BuildFromAccountNameAndKey(Guid.NewGuid(), "archive", "acct", "K");
        var edited = AzureConnectionConfig.BuildFromSASUrl(azure.Id, "archive (SAS)", "https://acct.blob.core.windows.net/?sv=1&sig=abc");
        foreach (var config in new ICloudConnectionConfig[] { aws, azure, edited })
        {
            service.Add(config);
            service.Save();
        }

        // The row wraps the stored entry for the Azure id, which after the edit is the SAS
        // version.
        var row = new CloudConnectionViewModel(service.Connections[azure.Id.ToString()], service);
        Assert.True(pane.SetDefaultConnectionConfigCmd.CanExecute(row));
        pane.SetDefaultConnectionConfigCmd.Execute(row);
        Assert.True(row.IsDefault);
        // Once the row is the default, setting it again is no longer offered.
        Assert.False(pane.SetDefaultConnectionConfigCmd.CanExecute(row));
        // Delete is given a new row around the AWS config, not a row taken from the pane.
        pane.DeleteConnectionConfigCmd.Execute(new CloudConnectionViewModel(aws, service));

        // The store, as the next session reads it.
        var stored = new CloudConnectionService();
        // The new service read the store file, so the deletion must have been saved, not only made
        // in memory.
        Assert.False(stored.Connections.ContainsKey(aws.Id.ToString()));
        var byDefault = Assert.IsType<AzureConnectionConfig>(stored.GetDefault());
        // Title and connection string are those of the SAS edit, so the second Add under the same
        // id replaced the first entry.
        Assert.Equal(("archive (SAS)", edited.GetConnectionString()), (byDefault.Title, byDefault.GetConnectionString()));
        // A Local connection is expected in the store although this test added none.
        Assert.Contains(stored.Connections.Values, c => c.Provider == CloudProvider.Local);
    }

    [Fact]
    public void AnAccessKeyConnectionIsNotRestoredAsAProfileConnection()
    {
        var service = new CloudConnectionService();
        var profile = AwsConnectionConfig.BuildFromProfile(Guid.NewGuid(), "survey", "survey");
        // This access-key connection is saved together with the profile one.
        var keys = AwsConnectionConfig.BuildFromCredentials(Guid.NewGuid(), "keys", "AK", "SK", "us-east-1");
        service.Add(profile);
        service.Add(keys);
        service.Save();

        var stored = new CloudConnectionService();
        var restored = Assert.IsType<AwsConnectionConfig>(stored.Connections[profile.Id.ToString()]);
        Assert.Equal(("survey", "survey", AwsConnectionMethod.Profile), (restored.Title, restored.Profile, restored.ConnectionMethod));
        // The key connection is expected to be missing from the restored store, while the profile
        // one keeps its title, profile name and method.
        Assert.False(stored.Connections.ContainsKey(keys.Id.ToString()));
    }

    [Fact]
    public void BrowserConnectsAndListsContainersAndPrefixes()
    {
        var config = AzureAccount();
        var name = MakeContainer(config);
        GroundModelCore.Resolve<ICloudConnectionService>().Add(config);

        // Setting the connection is expected to connect and list the containers at once;
        // IsConnected is checked right after, with no wait.
        var browser = new CloudBrowserDockPaneViewModel { SelectedConnectionConfig = config };

        Assert.True(config.IsConnected);
        browser.Open(Assert.Single(browser.Items, i => i.GetContainer().Bucketname == name));
        // The folder glyph marks the folder entry, which is listed before the object.
        Assert.Equal(new[] { "📁 volumes", "readme.txt" }, browser.Items.Select(i => i.Name));
        browser.Open(browser.Items[0]);
        // The current URL uses http and the emulator account as host, and a folder's URL ends in a
        // slash.
        Assert.Equal($"http://{Emulator("CYVELIO_AZURE_ACCOUNT")}.blob.core.windows.net/{name}/volumes/", browser.CurrentUrl);
        Assert.Equal(new[] { "📁 deep", "a.vds" }, browser.Items.Select(i => i.Name));
        // The first Up leaves volumes/ for the container root, the second goes back to the
        // container list.
        browser.Up();
        browser.Up();
        Assert.Contains(browser.Items, i => i.ItemType == StorageItem.ITEM_TYPE.Bucket && i.GetContainer().Bucketname == name);
    }

    [Fact]
    public async Task BrowserActionsGiveTheUrlAndAPresignedUrlOfTheSelection()
    {
        var config = AzureAccount();
        var name = MakeContainer(config);
        var browser = new CloudBrowserDockPaneViewModel { SelectedConnectionConfig = config };
        // Opens the folder from a hand-built item, without listing the containers first.
        browser.Open(new StorageItem(StorageItem.ITEM_TYPE.Folder, new Bucket(name, string.Empty), "volumes/", 0, string.Empty));

        // Only objects are selected, so the deep folder is left out and exactly one URL results.
        var args = browser.GetActionArgs(browser.Items.Where(i => i.ItemType == StorageItem.ITEM_TYPE.Object));

        // Copy URL puts the URLs on the clipboard; the actions record them with their connection.
        var url = Assert.Single(args.Urls);
        Assert.Equal($"http://{Emulator("CYVELIO_AZURE_ACCOUNT")}.blob.core.windows.net/{name}/volumes/a.vds", url);
        // After registering, the lookup service gives back this very config object for the URL.
        args.RegisterToLookup();
        Assert.Same(config, GroundModelCore.Resolve<ICloudLookupService>().Lookup(url));
        // Get Presigned Download URL asks the connection's provider for each URL.
        var provider = DataProviderFactory.BuildDataProvider(args.ConnectionConfig)!;
        // The presigned URL must serve the blob's text to a plain HttpClient that sends no
        // credentials.
        var presigned = provider.GeneratePresignedUrl(url, 1);
        using var http = new HttpClient();
        Assert.Equal(Sample, await http.GetStringAsync(presigned));
        // A blob whose name has a space is signed under that name.
        new Azure.Storage.Blobs.BlobServiceClient(config.GetConnectionString()).GetBlobContainerClient(name).GetBlobClient("a b.vds").Upload(BinaryData.FromString(Sample));
        // BuildUrl is given the raw name with its space; signing and fetching that URL must still
        // return the blob.
        var spaced = provider.BuildUrl(new StorageItem(StorageItem.ITEM_TYPE.Object, new Bucket(name, string.Empty), "a b.vds", Sample.Length, string.Empty));
        Assert.Equal(Sample, await http.GetStringAsync(provider.GeneratePresignedUrl(spaced, 1)));
    }

    /// <summary>
    /// A copy from disk to S3 asks the client's region (the cross-region check), which a client of a
    /// configured endpoint URL has none of: the volume starts in the bucket.
    /// </summary>
    [Fact]
    public async Task VdsCopyPaneCopiesWithinS3AndBackByTheConflictOption()
    {
        var s3 = S3Connection();
        var vds = MakeVds();
        // MakeBucket is given the VDS here, so the source is read from cube.vds at the bucket
        // root.
        var bucket = MakeBucket(s3, vds);
        var local = new LocalConnectionConfig();
        var copy = new VdsCopyDockPaneViewModel
        {
            SourceVdsUrls = [$"s3://{bucket}/cube.vds"],
            SelectedSourceConnection = s3,
            OutputFolder = $"s3://{bucket}/copies/",
            SelectedDestinationConnection = s3,
        };
        Assert.True(copy.VdsCopyCommand.CanExecute(null));

        // The first copy meets no target and succeeds; the option is then expected to read
        // Overwrite, so the second run replaces copies/cube.vds.
        Assert.Equal(JobState.Success, (await RunJob(() => copy.VdsCopyCommand.Execute(null)))?.State);
        Assert.Equal(ConflictResolutionOption.Overwrite, copy.SelectedConflictResolutionOption);
        Assert.Equal(JobState.Success, (await RunJob(() => copy.VdsCopyCommand.Execute(null)))?.State);
        copy.SelectedConflictResolutionOption = ConflictResolutionOption.KeepBoth;
        // KeepBoth writes beside the existing copy, under the name cube(1).vds.
        Assert.Equal(JobState.Success, (await RunJob(() => copy.VdsCopyCommand.Execute(null)))?.State);
        copy.SelectedConflictResolutionOption = ConflictResolutionOption.Skip;
        // Skip and Cancel queue no job, so RunJob returns null.
        Assert.Null(await RunJob(() => copy.VdsCopyCommand.Execute(null)));
        copy.SelectedConflictResolutionOption = ConflictResolutionOption.Cancel;
        Assert.Null(await RunJob(() => copy.VdsCopyCommand.Execute(null)));
        var provider = DataProviderFactory.BuildDataProvider(s3)!;
        Assert.True(provider.IsExisting($"s3://{bucket}/copies/cube.vds"));
        Assert.True(provider.IsExisting($"s3://{bucket}/copies/cube(1).vds"));
        // No cube(2) exists because only one KeepBoth run happened and Skip and Cancel wrote
        // nothing.
        Assert.False(provider.IsExisting($"s3://{bucket}/copies/cube(2).vds"));

        var back = Directory.CreateDirectory(Path.Combine(_dir, "back")).FullName;
        var download = new VdsCopyDockPaneViewModel
        {
            SourceVdsUrls = [$"s3://{bucket}/copies/cube(1).vds"],
            SelectedSourceConnection = s3,
            OutputFolder = back,
            SelectedDestinationConnection = local,
        };
        Assert.Equal(JobState.Success, (await RunJob(() => download.VdsCopyCommand.Execute(null)))?.State);
        // The download must equal the local VDS byte for byte after passing through two S3 copies.
        Assert.Equal(File.ReadAllBytes(vds), File.ReadAllBytes(Path.Combine(back, "cube(1).vds")));
    }

    [Fact]
    public async Task VdsCopyPaneCopiesToAzureAndBack()
    {
        var azure = AzureAccount();
        // The output folder is an https blob URL under the test's container, which this test
        // expects to fit the Azure connection.
        var folder = $"https://{Emulator("CYVELIO_AZURE_ACCOUNT")}.blob.core.windows.net/{MakeContainer(azure)}/copies/";
        var vds = MakeVds();
        var local = new LocalConnectionConfig();
        var upload = new VdsCopyDockPaneViewModel
        {
            SourceVdsUrls = [vds],
            SelectedSourceConnection = local,
            OutputFolder = folder,
            SelectedDestinationConnection = azure,
            SelectedConflictResolutionOption = ConflictResolutionOption.KeepBoth,
        };
        Assert.True(upload.VdsCopyCommand.CanExecute(null));

        Assert.Equal(JobState.Success, (await RunJob(() => upload.VdsCopyCommand.Execute(null)))?.State);
        // The second upload meets cube.vds in the folder and, with KeepBoth, writes cube(1).vds.
        Assert.Equal(JobState.Success, (await RunJob(() => upload.VdsCopyCommand.Execute(null)))?.State);
        var provider = DataProviderFactory.BuildDataProvider(azure)!;
        Assert.True(provider.IsExisting(folder + "cube.vds"));
        Assert.True(provider.IsExisting(folder + "cube(1).vds"));

        var back = Directory.CreateDirectory(Path.Combine(_dir, "back")).FullName;
        var download = new VdsCopyDockPaneViewModel
        {
            SourceVdsUrls = [folder + "cube(1).vds"],
            SelectedSourceConnection = azure,
            OutputFolder = back,
            SelectedDestinationConnection = local,
        };
        Assert.Equal(JobState.Success, (await RunJob(() => download.VdsCopyCommand.Execute(null)))?.State);
        Assert.Equal(File.ReadAllBytes(vds), File.ReadAllBytes(Path.Combine(back, "cube(1).vds")));
    }

    [Fact]
    public async Task FeatureClassCopyPaneCopiesEachFeaturesVdsAndRewritesItsUrl()
    {
        var s3 = S3Connection();
        var bucket = MakeBucket(s3);
        var vds = MakeVds();
        var source = Path.Combine(_dir, "source.gdb");
        // The geodatabase is disposed at the end of this block, before the pane opens it.
        using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(source))))
        {
            var builder = new SchemaBuilder(gdb);
            builder.Create(new FeatureClassDescription("Lines", new[] { FieldDescription.CreateStringField("URL", 255) },
                new ShapeDescription(GeometryType.Point, SpatialReferences.WGS84)));
            Assert.True(builder.Build());
            using var lines = gdb.OpenDataset<FeatureClass>("Lines");
            // Three features, each a point at (1, 2) in WGS84: one with a real VDS, one with a
            // path to no file and one with a null URL.
            foreach (var url in new[] { vds, Path.Combine(_dir, "missing.vds"), null })
            {
                using var row = lines.CreateRowBuffer();
                row["URL"] = url;
                row["SHAPE"] = MapPointBuilderEx.CreateMapPoint(1, 2, SpatialReferences.WGS84);
                lines.CreateRow(row).Dispose();
            }
        }
        var target = Path.Combine(_dir, "target.gdb");
        var pane = new VdsFeatureClassCopyDockPaneViewModel();

        pane.SelectedFeatureClassItem = new ProInputItem("Lines", source, "Lines");
        // Choosing the feature class makes the pane pick a source connection in the background;
        // local paths are expected to pick Local.
        await WaitUntil(() => pane.SelectedSourceConnection is not null);
        Assert.Equal(CloudProvider.Local, pane.SelectedSourceConnection!.Provider);
        pane.SelectedDatabaseItem = new DatabaseItem { Path = target, Name = "target.gdb" };
        // TargetFeatureClass is filled in the background once a database is chosen.
        await WaitUntil(() => pane.TargetFeatureClass is not null);
        pane.OutputFolder = $"s3://{bucket}/lines/";
        pane.SelectedDestinationConnection = s3;
        Assert.True(pane.VdsFeatureClassCopyCommand.CanExecute(null));

        // The missing volume's copy fails, and its feature leaves the copy; a feature with no URL is
        // skipped. A target renamed once the jobs are queued leaves them on the copy they were queued for.
        var copy = pane.TargetFeatureClass!;
        var jobs = GroundModelCore.Resolve<IJobManager>();
        // Renames the pane's target each time a job is added, while the copies are still running.
        EventHandler renamed = (_, _) => pane.TargetFeatureClass = "Elsewhere";
        jobs.JobAdded += renamed;
        try
        {
            // Waits up to 60 s for the job to be queued; the failed copy of the missing volume
            // leaves the job Faulted.
            Assert.Equal(JobState.Faulted, (await RunJob(() => pane.VdsFeatureClassCopyCommand.Execute(null), 60))?.State);
        }
        finally
        {
            // Removed in finally, so the shared job manager does not keep renaming targets in
            // later tests.
            jobs.JobAdded -= renamed;
        }
        // The URL field is read from the name captured before the run, not from Elsewhere.
        var copied = FeatureClassUtils.GetFieldValues(new ProInputItem("", target, copy), "URL");
        // Two rows remain: the copied VDS with its rewritten s3 URL and the feature with no URL;
        // the missing volume's feature is gone.
        Assert.Equal(new object?[] { $"s3://{bucket}/lines/cube.vds", null }, copied.Select(c => c.Item2));
        Assert.True(DataProviderFactory.BuildDataProvider(s3)!.IsExisting($"s3://{bucket}/lines/cube.vds"));
    }

    [Fact]
    public void VdsCopyNeedsEachUrlToFitItsConnection()
    {
        var local = new LocalConnectionConfig();
        var aws = AwsConnectionConfig.BuildFromProfile(Guid.NewGuid(), "aws", "default");
        var azure = AzureConnectionConfig.BuildFromConnectionString(Guid.NewGuid(), "azure", "UseDevelopmentStorage=true");
        var pane = new VdsCopyDockPaneViewModel
        {
            SourceVdsUrls = [Path.Combine(_dir, "a.vds")],
            SelectedSourceConnection = local,
            OutputFolder = _dir,
            SelectedDestinationConnection = local,
        };
        // CanExecute is read anew after each change of URL, folder or connection.
        bool Fits() => pane.VdsCopyCommand.CanExecute(null);

        Assert.True(Fits());
        pane.SelectedSourceConnection = aws;
        // A local path does not fit an AWS source connection.
        Assert.False(Fits());
        pane.SourceVdsUrls = ["s3://bucket/a.vds"];
        Assert.True(Fits());
        pane.OutputFolder = "https://acct.blob.core.windows.net/box/";
        // An Azure blob folder does not fit a Local destination.
        Assert.False(Fits());
        pane.SelectedDestinationConnection = azure;
        Assert.True(Fits());
        pane.SelectedDestinationConnection = new AzureBlobContainerConnectionConfig(Guid.NewGuid(), "box", "https://acct.blob.core.windows.net/box?sv=1&sig=abc");
        // A connection to a single container with a SAS also fits a folder in that container.
        Assert.True(Fits());
        pane.SelectedDestinationConnection = aws;
        Assert.False(Fits());
        pane.OutputFolder = Path.Combine(_dir, "missing");
        pane.SelectedDestinationConnection = local;
        // A local folder that does not exist fails even with the Local connection.
        Assert.False(Fits());
    }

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
        // A scheme of no known kind gives null, not the first connection in the list.
        Assert.Null(CloudUtils.GuessCloudConnectionConfigFromUrl("ftp://host/a.vds", connections));
    }

    [Fact]
    public void AzureConnectionStringFollowsTheMethod()
    {
        var byString = AzureConnectionConfig.BuildFromConnectionString(Guid.NewGuid(), "a", "AccountName=acct;AccountKey=K");
        Assert.Equal("AccountName=acct;AccountKey=K", byString.GetConnectionString());

        var byKey = AzureConnectionConfig.BuildFromAccountNameAndKey(Guid.NewGuid(), "b", "acct", "K");
        // Account name and key are set into an https connection string with the core.windows.net
        // suffix.
        Assert.Equal("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K;EndpointSuffix=core.windows.net", byKey.GetConnectionString());

        var bySas = AzureConnectionConfig.BuildFromSASUrl(Guid.NewGuid(), "c", "https://acct.blob.core.windows.net/box?sv=1&sig=abc");
        // The account name comes from the URL's host and the query string becomes the
        // SharedAccessSignature.
        Assert.Equal("DefaultEndpointsProtocol=https;AccountName=acct;SharedAccessSignature=sv=1&sig=abc", bySas.GetConnectionString());
        // A SAS URL with no query gives an empty connection string.
        Assert.Equal(string.Empty, AzureConnectionConfig.BuildFromSASUrl(Guid.NewGuid(), "d", "https://acct.blob.core.windows.net/box").GetConnectionString());
    }

    [Fact]
    public void VdsUrlAndConnectionStringFollowTheConnectionStringType()
    {
        var url = "https://acct.blob.core.windows.net/box/lines/a.vds";

        var (sasUrl, sasConnection) = CloudUtils.BuildVdsUrlAndConnectionString(url, "BlobEndpoint=https://acct.blob.core.windows.net;SharedAccessSignature=sv=1&sig=abc");
        // With a SharedAccessSignature string the https scheme becomes azureSAS with the host
        // kept, and the signature moves into a Suffix that begins with a question mark.
        Assert.Equal("azureSAS://acct.blob.core.windows.net/box/lines/a.vds", sasUrl);
        Assert.Equal("Suffix=?sv=1&sig=abc", sasConnection);

        var key = "DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K";
        Assert.Equal(("azure://box/lines/a.vds", key), CloudUtils.BuildVdsUrlAndConnectionString(url, key));

        // For S3 the space becomes a plus, the trailing slash is dropped and a null connection
        // string comes back empty.
        Assert.Equal(("s3://bucket/my+line.vds", ""), CloudUtils.BuildVdsUrlAndConnectionString("s3://bucket/my line.vds/", null));
        // A file URL becomes a plain path with an empty connection string.
        Assert.Equal(("/data/a.vds", ""), CloudUtils.BuildVdsUrlAndConnectionString("file:///data/a.vds", null));
    }
}
