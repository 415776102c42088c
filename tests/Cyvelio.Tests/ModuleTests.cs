using System.Text.Json;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Metadata;
using Cyvelio.Services;
using LicenseServer;

namespace Cyvelio.Tests;

// The add-in loaded through the desktop stand-in, as the host loads it: once per test run, since the
// module's start registers the process-wide native resolver for OpenCvSharp. Unloading (the module's
// stop) runs when the tests of the collection below are done.
public sealed class AddInFixture : IDisposable
{
    /// <summary>
    /// A fresh folder under the temp path, so each test run starts from an empty data home and no
    /// earlier run can leave a token in it.
    /// </summary>
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), $"pelriza-{Guid.NewGuid():N}");
    /// <summary>
    /// Kept so Dispose can put the variable back; a null here makes the restore remove the variable
    /// again.
    /// </summary>
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AddInFixture()
    {
        // No stored sign-in token from this machine's user: the module starts signed out.
        Directory.CreateDirectory(_dataHome);
        // Set before LoadAddIn so the variable already holds when the module starts. Where .NET
        // maps LocalApplicationData onto XDG_DATA_HOME, as on Unix, the token path in the
        // seat-consumption test lands inside this folder too.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // The add-in assembly is loaded from the test output folder, so it must be copied there by
        // the build.
        AddInHost.LoadAddIn(Path.Combine(AppContext.BaseDirectory, "Cyvelio.dll"));
    }

    public void Dispose()
    {
        // Unloading comes first so the module stops while its data folder still exists; only then
        // is the environment restored and the folder deleted.
        AddInHost.Unload();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }
}

// Every test class that needs the add-in shares its one load in this collection, and so runs apart
// from the others in it.
[CollectionDefinition("Licence server")]
public class AddInCollection : ICollectionFixture<AddInFixture>
{
}

// Add-in start and stop, project settings and the job queue, and the seat consumption of
// sign-in from the start. The licence server stand-in listens on the address config.json names, so these
// run apart from the other tests that start it.
[Collection("Licence server")]
public class ModuleTests
{
    /// <summary>
    /// Framework state id that the module sets once licensed; the tests check it stays off.
    /// </summary>
    private const string LicensedState = "pelriza_module_licensed";
    /// <summary>
    /// A button whose Enabled flag follows the licensed state, used to see that the UI stays locked
    /// without a licence.
    /// </summary>
    private const string LicensedButton = "Cyvelio_ChromePane_3D_OpenButton";

    /// <summary>
    /// Polls every 50 ms for up to 60 s. The final assert evaluates the condition once more, so a
    /// timeout fails the test instead of hanging it, and a condition that turns true right at the
    /// deadline still passes.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public void ModuleStartsWithTheExtensionDisabled()
    {
        // The module is looked up by its id through the framework, and IsType checks that the
        // exact type was loaded.
        var module = Assert.IsType<GroundModelModule>(FrameworkApplication.FindModule("PelriZa_Module"));

        // Current must be the same instance the framework holds; the other tests reach the module
        // only through Current.
        Assert.Same(module, GroundModelModule.Current);
        Assert.Equal(ExtensionState.Disabled, module.State);
        Assert.Equal("Extension disabled", module.Message);
        Assert.False(FrameworkApplication.State.Contains(LicensedState));
        Assert.False(FrameworkApplication.GetPlugInWrapper(LicensedButton).Enabled);
        Assert.Equal("Sign-in", FrameworkApplication.GetPlugInWrapper("Cyvelio_ConsumeLicenseButton").Caption);
        // The job manager is registered in the core's container by the module's start; the job
        // tests below resolve this same shared instance.
        Assert.IsType<JobManager>(GroundModelCore.Resolve<IJobManager>());
    }

    [Fact]
    public void TheHostEnablingTheExtensionWithoutALicenceLeavesItDisabled()
    {
        // The state is set through the interface, as the host would set it; the module's setter
        // refuses Enabled while no licence is granted.
        IExtensionConfig module = GroundModelModule.Current;

        module.State = ExtensionState.Enabled;

        Assert.Equal(ExtensionState.Disabled, module.State);
    }

    [Fact]
    public async Task ProjectSettingsKeepMetadataAndV3SettingsMigrateV1ScenesAndNeverOverwriteNewerOnes()
    {
        var module = GroundModelModule.Current;
        // A unique project path per run. The project is opened three times in this test with
        // different stored settings.
        var project = Path.Combine(Path.GetTempPath(), $"gm-{Guid.NewGuid():N}", "Survey.aprx");
        var wells = new DatasetKey("Survey.gdb|Wells");
        await AddInHost.OpenProjectAsync(project);
        try
        {
            // The in-memory settings and the metadata are set to non-default values before
            // writing, so the read-back can show they were stored.
            module.projectSettingsData = new ProjectSettingsData_3 { SaveScene = false };
            module.UpdateMetadata(new() { [wells] = new GenericFeatureClassMetadata { HasZ = true, ZUnit = ZUnit.ft } });
            // Captures the settings the module hands the host on save; they are replayed into the
            // reopened project below.
            var saved = await AddInHost.WriteModuleSettingsAsync();
            AddInHost.CloseProject();
            // The in-memory state is reset before reopening, so the following assertions can only
            // pass if the values come back from the saved settings.
            module.projectSettingsData = new ProjectSettingsData_3();
            module.UpdateMetadata(new());

            await AddInHost.OpenProjectAsync(project, saved);

            var metadata = Assert.IsType<GenericFeatureClassMetadata>(Assert.Contains(wells, module.GetMetadata()));
            Assert.True(metadata.HasZ);
            Assert.Equal(ZUnit.ft, metadata.ZUnit);
            Assert.False(module.projectSettingsData.SaveScene);
            // Reading back current settings keeps them at version 3.
            Assert.Equal(3, module.projectSettingsData.Version);

            // A project saved by the first version holds only the viewer scenes, under BrowserScene.
            AddInHost.CloseProject();
            // Version-1 settings: one scene, keyed by map name, serialised as the whole object
            // under the browser-scene key.
            var v1 = new ProjectSettingsData_1 { Scenes = { ["Map"] = "{\"camera\":[1,2,3]}" } };
            await AddInHost.OpenProjectAsync(project, new Dictionary<string, Dictionary<string, string>>
            {
                ["PelriZa_Module"] = new() { [ProjectSettingsDataKeys.KeyBrowserScene] = JsonSerializer.Serialize(v1) },
            });

            Assert.Equal("{\"camera\":[1,2,3]}", module.GetBrowserSceneFromSettings("Map"));
            // Migrating from version 1 leaves SaveScene on, unlike the false written earlier in
            // this test.
            Assert.True(module.projectSettingsData.SaveScene);

            // Settings of a newer version are refused, and saving the project does not write over them.
            AddInHost.CloseProject();
            // Only a version key one above the module's current version is stored; no other
            // settings are present.
            await AddInHost.OpenProjectAsync(project, new Dictionary<string, Dictionary<string, string>>
            {
                ["PelriZa_Module"] = new() { [ProjectSettingsDataKeys.KeyVersion] = (ProjectSettingsDataKeys.Version + 1).ToString() },
            });

            // An empty entry for the module means saving writes nothing, so the newer settings
            // kept by the host stay as they were.
            Assert.Empty((await AddInHost.WriteModuleSettingsAsync())["PelriZa_Module"]);
        }
        finally
        {
            // Closing in finally keeps a failed assertion from leaving the project open for the
            // next test.
            AddInHost.CloseProject();
        }
    }

    [Fact]
    public async Task QueuedJobRunsReportsProgressAndAFailingJobIsReportedFailed()
    {
        var jobs = GroundModelCore.Resolve<IJobManager>();
        // Job names are made unique because the job manager is shared across tests and jobs are
        // looked up by name with Single.
        var ok = $"survey-{Guid.NewGuid():N}";
        var bad = $"import-{Guid.NewGuid():N}";

        // The job reports 40 % with a text, then succeeds with its own message.
        jobs.Add(progress =>
        {
            progress.Report(new JobProgress(40, "inlines read"));
            return new TaskResult(true, "written");
        }, ok);
        // A job fails by returning a false result, not by throwing.
        jobs.Add(_ => new TaskResult(false, "no traces in file"), bad);

        var done = jobs.WorkItems.Single(j => j.Name == ok);
        var failed = jobs.WorkItems.Single(j => j.Name == bad);
        await done.Task;
        await failed.Task;

        Assert.Equal("Success", done.StatusAsString);
        // Progress is waited for rather than asserted right after the await, since its update can
        // land after the job's task ends.
        await WaitUntil(() => done.Progress == 40);
        Assert.Contains("inlines read", done.Description);
        Assert.Equal(JobState.Faulted, failed.State);
        Assert.Equal("Failed", failed.StatusAsString);
        // A failed job's description is built as "Job {name} failed: {message}".
        Assert.Contains($"Job {bad} failed: no traces in file", failed.Description);
    }

    [Fact]
    public async Task AJobStoppedWhileQueuedEndsCancelled()
    {
        var jobs = GroundModelCore.Resolve<IJobManager>();
        var release = new ManualResetEventSlim();
        var first = $"survey-{Guid.NewGuid():N}";
        // One slot, so the blocking first job holds it and the second job has to stay queued.
        jobs.Resize(1);
        jobs.Add(_ =>
        {
            release.Wait();
            return new TaskResult(true);
        }, first);
        var running = jobs.WorkItems.Single(j => j.Name == first);
        try
        {
            // Waiting until the first job runs makes sure it, and not the second job, holds the
            // single slot.
            await WaitUntil(() => running.State == JobState.Running);
            var second = $"import-{Guid.NewGuid():N}";
            jobs.Add(_ => new TaskResult(true), second);
            var queued = jobs.WorkItems.Single(j => j.Name == second);

            // Stopping goes through the row's command, as the jobs pane does.
            new JobInfoViewModel(queued).StopCmd.Execute(null);

            // The single-step form's task ends as cancelled, so awaiting it throws.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued.Task);
            Assert.Equal("Cancelled", queued.StatusAsString);

            // The multi-step form (the copy and conversion panes, on the host's UI thread) ends
            // the same way.
            var steps = $"copy-{Guid.NewGuid():N}";
            var context = SynchronizationContext.Current;
            // A plain SynchronizationContext, which posts to the thread pool, stands in for the
            // host's UI one while the multi-step job is added. The test's own context is restored
            // straight after.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            jobs.Add(new Func<TaskResult>[] { () => new TaskResult(true) }, steps);
            SynchronizationContext.SetSynchronizationContext(context);
            var queuedSteps = jobs.WorkItems.Single(j => j.Name == steps);
            new JobInfoViewModel(queuedSteps).StopCmd.Execute(null);
            // Unlike the single-step form, this task ends without throwing; the cancel shows only
            // in the status.
            await queuedSteps.Task;
            Assert.Equal("Cancelled", queuedSteps.StatusAsString);
        }
        finally
        {
            // Releasing the holder and awaiting it lets the slot free up before ten slots are
            // restored, so later tests are not left with one slot.
            release.Set();
            await running.Task;
            jobs.Resize(10);
        }
    }

    [Fact]
    public async Task AJobWaitingForASlotStartsWhenTheHolderEndsAfterAResize()
    {
        var jobs = GroundModelCore.Resolve<IJobManager>();
        var release = new ManualResetEventSlim();
        var holder = $"survey-{Guid.NewGuid():N}";
        // One slot, taken by the holder, which blocks until released.
        jobs.Resize(1);
        jobs.Add(_ =>
        {
            release.Wait();
            return new TaskResult(true);
        }, holder);
        var running = jobs.WorkItems.Single(j => j.Name == holder);
        await WaitUntil(() => running.State == JobState.Running);
        var waiter = $"import-{Guid.NewGuid():N}";
        jobs.Add(_ => new TaskResult(true), waiter);
        var waiting = jobs.WorkItems.Single(j => j.Name == waiter);
        // Gives the second job time to settle into waiting for the slot before the size changes
        // under it.
        await Task.Delay(200);

        // The slot count grows while the holder still runs; the waiter must still start once the
        // holder ends.
        jobs.Resize(10);
        release.Set();
        // WaitAsync throws a TimeoutException after 10 s, so a waiter that never starts fails the
        // test instead of hanging it.
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Success", waiting.StatusAsString);
    }

    [Fact]
    public async Task ARunningJobCanBeStoppedAndEndsAsItsLastStepDid()
    {
        var jobs = GroundModelCore.Resolve<IJobManager>();
        var release = new ManualResetEventSlim();
        var name = $"copy-{Guid.NewGuid():N}";
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        // A one-step job whose step blocks until released, added under a plain context as in the
        // stop test above.
        jobs.Add(new Func<TaskResult>[] { () => { release.Wait(); return new TaskResult(true); } }, name);
        SynchronizationContext.SetSynchronizationContext(context);
        var job = jobs.WorkItems.Single(j => j.Name == name);
        await WaitUntil(() => job.State == JobState.Running);

        var row = new JobInfoViewModel(job);
        // Stop is offered while the job runs, not only while it is queued.
        Assert.True(row.StopCmd.CanExecute(null));
        row.StopCmd.Execute(null);
        // Releasing after the stop lets the running step finish. The job then ends with that
        // step's success instead of being cancelled.
        release.Set();
        await job.Task;
        Assert.Equal("Success", job.StatusAsString);
    }

    [Fact]
    public async Task AJobWhoseFirstStepFailsEndsFailed()
    {
        var jobs = GroundModelCore.Resolve<IJobManager>();
        var name = $"copy-{Guid.NewGuid():N}";
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        // Two steps, the first failing; the job's status is Failed although the later step would
        // succeed.
        jobs.Add(new Func<TaskResult>[] { () => new TaskResult(false, "not a SEG-Y file"), () => new TaskResult(true) }, name);
        SynchronizationContext.SetSynchronizationContext(context);
        var job = jobs.WorkItems.Single(j => j.Name == name);
        await job.Task;
        Assert.Equal("Failed", job.StatusAsString);
    }

    [Fact]
    public async Task SeatConsumptionAgainstTheRefusingServerLeavesTheExtensionDisabled()
    {
        // A stored sign-in token that cannot be read is deleted by the failed sign-in it causes.
        var token = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelriZa", "authn", "access_token.json");
        Directory.CreateDirectory(Path.GetDirectoryName(token)!);
        File.WriteAllText(token, "not a token");
        var module = GroundModelModule.Current;
        // Collects every licence-state change raised during the test; it must stay empty, as no
        // seat is granted.
        var granted = new List<bool>();
        GroundModelModule.LicenseStateChanged listener = granted.Add;
        module.LicenseStateEvent += listener;
        var console = new StringWriter();
        var stdout = Console.Out;
        // The refusing server listens on the address the add-in's config names. Disposing it at
        // the end of the method runs after the request assertions.
        using var server = new RefusingLicenseServer(new Uri("http://127.0.0.1:48123/"));
        // A synchronized writer, since the sign-in writes its result from another thread while the
        // test reads the text.
        Console.SetOut(TextWriter.Synchronized(console));
        try
        {
            Assert.True(AddInHost.Click("Cyvelio_ConsumeLicenseButton"));
            await WaitUntil(() => console.ToString().Contains("Sign-in failed. Check the log for details."));
            // The first sign-in fails on the unreadable token and deletes it without making any
            // request to the server.
            Assert.False(File.Exists(token));
            Assert.Empty(server.Requests);
            // Clearing the captured text makes the second wait see only the second sign-in's
            // message.
            console.GetStringBuilder().Clear();

            // Without a token, this sign-in goes to the server and is refused.
            Assert.True(AddInHost.Click("Cyvelio_ConsumeLicenseButton"));
            await WaitUntil(() => console.ToString().Contains("Sign-in failed. Check the log for details."));
        }
        finally
        {
            // The console and the listener are restored even when a wait fails, since both are
            // shared process-wide.
            Console.SetOut(stdout);
            module.LicenseStateEvent -= listener;
        }

        // The second sign-in fetched the server's JSON Web Key Set.
        Assert.Contains("/idp/jwks.json", server.Requests);
        Assert.Empty(granted);
        Assert.Equal(ExtensionState.Disabled, module.State);
        Assert.False(FrameworkApplication.State.Contains(LicensedState));
        Assert.False(FrameworkApplication.GetPlugInWrapper(LicensedButton).Enabled);
    }
}
