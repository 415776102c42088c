namespace Cyvelio.Services
{
    /// <summary>
    /// One progress report of a background job: percent done (0-100) and a message.
    /// </summary>
    public class JobProgress
    {
        public int Progress { get; }
        public string Message { get; }

        public JobProgress(int progress, string message)
        {
            Progress = progress;
            Message = message;
        }
    }
}
