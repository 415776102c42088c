// Stand-in licence server as a process, for runs: serves the refusals until stopped.
// Usage: LicenseServer [base-uri]   (default http://127.0.0.1:48123/, as in the add-in's config.json)
using LicenseServer;

var baseUri = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:48123/");
using var server = new RefusingLicenseServer(baseUri);
Console.WriteLine($"Refusing licence server listening on {baseUri}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
