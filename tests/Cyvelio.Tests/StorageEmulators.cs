using System.Diagnostics;
using System.Net;

namespace Cyvelio.Tests;

/// <summary>
/// The storage emulators the cloud tests run against. .ci/run starts them and sets their
/// variables; when AWS_ENDPOINT_URL_S3 is not set, this starts them through .ci/emulators.sh with
/// its defaults, takes the variables from the file it writes and stops them after the tests.
/// </summary>
public sealed class StorageEmulators : IDisposable
{
    private readonly string? _script;

    public StorageEmulators()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")))
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, ".ci", "emulators.sh")))
                root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("No .ci/emulators.sh above the tests.");
            _script = Path.Combine(root, ".ci", "emulators.sh");
            Run("start");
            foreach (var line in File.ReadAllLines(Path.Combine(root, ".ci", "emulators", "env")))
                Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
        }
        // An Azure storage account is named by its public host, <account>.blob.core.windows.net,
        // which the VDS URLs need: requests to such hosts go to the emulator instead.
        HttpClient.DefaultProxy = new AzureHostsToEmulator(new Uri(Environment.GetEnvironmentVariable("CYVELIO_AZURE_BLOB_ENDPOINT")!));
    }

    public void Dispose()
    {
        if (_script is not null)
            Run("stop");
    }

    private void Run(string command)
    {
        using var process = Process.Start("bash", [_script!, command]);
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($".ci/emulators.sh {command} exited with {process.ExitCode}.");
    }

    /// <summary>
    /// The emulator takes the account from the host name of a request it gets as a proxy; every
    /// other request goes direct.
    /// </summary>
    private sealed class AzureHostsToEmulator(Uri emulator) : IWebProxy
    {
        private readonly Uri _emulator = new(emulator.GetLeftPart(UriPartial.Authority));

        public ICredentials? Credentials { get; set; }

        public Uri GetProxy(Uri destination) => _emulator;

        public bool IsBypassed(Uri host) => !host.Host.EndsWith(".blob.core.windows.net", StringComparison.OrdinalIgnoreCase);
    }
}
