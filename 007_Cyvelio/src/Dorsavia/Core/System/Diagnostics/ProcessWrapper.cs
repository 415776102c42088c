namespace Dorsavia.Core.System.Diagnostics;

/// <summary>
/// Wraps <see cref="global::System.Diagnostics.Process"/> implementing <see cref="IProcess"/>.
/// </summary>
internal class ProcessWrapper : IProcess, IDisposable
{
    private global::System.Diagnostics.Process? _process;
    private bool _disposed;

    /// <inheritdoc />
    public int ExitCode
    {
        get
        {
            // -1 means no process was started. Once one is started, reading this before the
            // process exits throws.
            return _process?.ExitCode ?? -1;
        }
    }

    /// <inheritdoc />
    public StreamReader? StandardOutput
    {
        get
        {
            return _process?.StandardOutput;
        }
    }

    /// <inheritdoc />
    public void Start(
        string fileName,
        string arguments)
    {
        _process = new global::System.Diagnostics.Process
        {
            StartInfo = new global::System.Diagnostics.ProcessStartInfo(fileName, arguments)
            {
                // Redirecting output and error and hiding the window only take effect when the
                // shell is not used to launch the file.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        _process.Start();
        _process.BeginErrorReadLine();
    }

    /// <inheritdoc />
    public bool WaitForExit(
        int milliseconds)
    {
        // With no process started, this reports that it has already exited.
        bool result = _process?.WaitForExit(milliseconds) ?? true;
        return result;
    }

    /// <inheritdoc />
    public Task WaitForExitAsync(
        CancellationToken cancellationToken = default)
    {
        // Completes at once when nothing was started, so callers never wait on a missing process.
        return _process?.WaitForExitAsync(cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Protected implementation of IDisposable pattern.
    /// </summary>
    /// <param name="disposing">is the dispose method called from <see cref="IDisposable.Dispose"/> method.</param>
    protected virtual void Dispose(
        bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Dispose managed resources if any.
                _process?.Dispose();
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Calls <see cref="Dispose(bool)"/> with parameter "true"
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
