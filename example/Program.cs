// The shortest host example: it does the host's part through the desktop stand-in and no more. It
// loads the add-in (Cyvelio.dll) with its Config.daml, which starts the module (Initialize), clicks
// each button whose DAML id is given on the command line, shows what the add-in logged, and unloads.
// The sign-in and licence server the add-in's config.json names is the refusing stand-in, started here.
// Usage: dotnet run --project example -- <daml id>...   e.g. Cyvelio_ConsumeLicenseButton
using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using LicenseServer;

const string ModuleId = "PelriZa_Module";
const string LicensedState = "pelriza_module_licensed";
const string MessagePaneId = "Cyvelio_UI_MessagePane";

var addInDir = AppContext.BaseDirectory;
var addIn = Path.Combine(addInDir, "Cyvelio.dll");
var output = new ActivityWriter(Console.Out);
Console.SetOut(output);

// The licence server the add-in's config.json points at (this machine).
RefusingLicenseServer? server = null;
using (var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(addInDir, "config.json"))))
{
    var api = new Uri(config.RootElement.GetProperty("LicensingApiUrl").GetString()!);
    try
    {
        server = new RefusingLicenseServer(new Uri($"{api.Scheme}://{api.Authority}/"));
        Console.WriteLine($"[host] Licence server stand-in (refuses everything) on {api.Scheme}://{api.Authority}/");
    }
    catch (HttpListenerException e)
    {
        Console.WriteLine($"[host] Licence server stand-in not started ({e.Message}); the add-in reaches whatever answers there");
    }
}

Console.WriteLine($"[host] Loading {addIn} and its Config.daml; the module {ModuleId} starts");
var info = AddInHost.LoadAddIn(addIn);
Console.WriteLine($"[host] Add-in {info.ID} {info.Version} for ArcGIS Pro {info.TargetVersion} loaded");
WaitUntilQuiet();
ShowState();

foreach (var id in args)
{
    Console.WriteLine($"[host] Click {id}");
    if (!AddInHost.Click(id))
    {
        var wrapper = FrameworkApplication.GetPlugInWrapper(id);
        Console.WriteLine(wrapper == null ? $"[host] {id}: no such control in Config.daml" : $"[host] {id} is disabled (its condition does not hold)");
        continue;
    }
    WaitUntilQuiet();
    ShowState();
}

if (server != null)
{
    Console.WriteLine($"[host] The licence server stand-in refused {server.Requests.Count} request(s):");
    foreach (var request in server.Requests)
        Console.WriteLine($"[host]   {request}");
}

// The add-in's log goes to its message pane (DockPaneLoggerProvider).
Console.WriteLine("[host] The add-in's log (message pane):");
var pane = FrameworkApplication.DockPaneManager.Find(MessagePaneId);
var messages = pane?.GetType().GetProperty("Messages")?.GetValue(pane) as System.Collections.IEnumerable;
if (messages == null)
{
    Console.WriteLine($"[host]   The message pane ({MessagePaneId}) is a WPF view model, which cannot run here: the add-in keeps its log for the pane until it opens, and the dialogs above show what it told the user.");
}
else
{
    foreach (var item in messages)
    {
        var type = item.GetType();
        Console.WriteLine($"[host]   {type.GetProperty("Date")?.GetValue(item)} [{type.GetProperty("LogLevelString")?.GetValue(item)}] {type.GetProperty("Message")?.GetValue(item)}");
    }
}

Console.WriteLine("[host] Unloading the add-in");
AddInHost.Unload();
server?.Dispose();
Console.WriteLine("[host] Done");

// The module's extension state, the licensed state, the sign-in button and the licensed controls.
void ShowState()
{
    var module = FrameworkApplication.FindModule(ModuleId) as IExtensionConfig;
    var signIn = FrameworkApplication.GetPlugInWrapper("Cyvelio_ConsumeLicenseButton");
    Console.WriteLine($"[host] Extension {module?.ProductName}: {module?.State} ({module?.Message}); state {LicensedState} {(FrameworkApplication.State.Contains(LicensedState) ? "on" : "off")}; button \"{signIn?.Caption}\" ({signIn?.Tooltip})");
    var daml = XDocument.Load(Path.Combine(addInDir, "Config.daml"));
    var licensed = daml.Descendants()
        .Where(e => e.Parent?.Name.LocalName == "controls" && e.Attribute("condition") != null && e.Attribute("id") != null)
        .Select(e => (string)e.Attribute("id")!)
        .ToList();
    var enabled = licensed.Where(id => FrameworkApplication.GetPlugInWrapper(id)?.Enabled == true).ToList();
    Console.WriteLine($"[host] Licensed controls enabled: {enabled.Count} of {licensed.Count}{(enabled.Count > 0 ? ": " + string.Join(", ", enabled) : string.Empty)}");
}

// The add-in's work after a click runs on in the background (sign-in, dialogs): wait until it has
// shown nothing and the licence server has heard nothing for a while.
void WaitUntilQuiet()
{
    var deadline = DateTime.UtcNow.AddSeconds(60);
    var last = (output.Writes, server?.Requests.Count ?? 0);
    var quietSince = DateTime.UtcNow;
    while (DateTime.UtcNow < deadline && DateTime.UtcNow - quietSince < TimeSpan.FromSeconds(2))
    {
        Thread.Sleep(100);
        var now = (output.Writes, server?.Requests.Count ?? 0);
        if (now != last)
        {
            last = now;
            quietSince = DateTime.UtcNow;
        }
    }
}

/// <summary>The console, counting what is written to it.</summary>
internal sealed class ActivityWriter(TextWriter inner) : TextWriter
{
    private int _writes;

    public int Writes => Volatile.Read(ref _writes);

    public override System.Text.Encoding Encoding => inner.Encoding;

    public override void Write(char value)
    {
        Interlocked.Increment(ref _writes);
        inner.Write(value);
    }

    public override void Write(string? value)
    {
        Interlocked.Increment(ref _writes);
        inner.Write(value);
    }

    public override void WriteLine(string? value)
    {
        Interlocked.Increment(ref _writes);
        inner.WriteLine(value);
    }

    public override void Flush() => inner.Flush();
}
