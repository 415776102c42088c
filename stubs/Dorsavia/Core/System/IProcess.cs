// Stand-in for the Dorsavia licensing SDK's process abstraction (Dorsavia.Core.System.Diagnostics
// IProcess), which 007's ProcessWrapper implements and MacOsHardwareIdGenerator calls.
namespace Dorsavia.Core.System.Diagnostics;

public interface IProcess : IDisposable
{
    int ExitCode { get; }
    StreamReader? StandardOutput { get; }
    void Start(string fileName, string arguments);
    Task WaitForExitAsync(CancellationToken cancellationToken = default);
}
