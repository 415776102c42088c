// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Threading.Tasks progress types):
// progressors, the progress dialog and background tasks. The stand-in host shows no dialog.
namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public class Progressor
    {
    }

    public class CancelableProgressor : Progressor
    {
        internal CancelableProgressor(CancellationToken token)
        {
            CancellationToken = token;
        }

        public CancellationToken CancellationToken { get; }
    }

    /// <summary>A progress dialog (message, cancel button text, maximum); the stand-in host shows nothing.</summary>
    public class ProgressDialog
    {
        public ProgressDialog(string message)
        {
        }

        public ProgressDialog(string message, string cancelMessage, uint maximum)
        {
        }

        public void Show()
        {
        }

        public void Hide()
        {
        }
    }

    /// <summary>
    /// Feeds a progress dialog and carries the cancellation of the work it shows. No dialog is
    /// shown, so nobody can press its cancel button: the token is never cancelled.
    /// </summary>
    public class CancelableProgressorSource
    {
        public CancelableProgressorSource(ProgressDialog progressDialog)
        {
            Progressor = new CancelableProgressor(CancellationToken.None);
        }

        public CancelableProgressor Progressor { get; }

        public string Message { get; set; } = string.Empty;
        public uint Value { get; set; }
    }

    public sealed class BackgroundProgressor : Progressor
    {
        public static BackgroundProgressor None { get; } = new BackgroundProgressor();
    }

    /// <summary>Runs work on a thread-pool thread, not on the QueuedTask worker.</summary>
    public static class BackgroundTask
    {
        public static Task Run(Action action, BackgroundProgressor progressor) => Task.Run(action);

        public static Task<T> Run<T>(Func<T> function, BackgroundProgressor progressor) => Task.Run(function);
    }
}
