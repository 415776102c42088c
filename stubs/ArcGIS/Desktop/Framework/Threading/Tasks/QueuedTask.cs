// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask): the
// host's single worker thread. Work queued with Run runs there in order; work queued from the
// worker itself runs inline. Awaits inside queued async work come back to the worker.
using System.Collections.Concurrent;

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public static class QueuedTask
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private static readonly Thread _worker = StartWorker();

        private static Thread StartWorker()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WorkerContext());
                foreach (var work in _queue.GetConsumingEnumerable())
                {
                    // An exception escaping a posted continuation (async void) must not stop the worker.
                    try { work(); }
                    catch (Exception e) { Console.Error.WriteLine($"QueuedTask: {e}"); }
                }
            })
            { IsBackground = true, Name = "QueuedTask worker" };
            thread.Start();
            return thread;
        }

        /// <summary>True on the worker thread.</summary>
        public static bool OnWorker => Thread.CurrentThread == _worker;

        public static Task Run(Action action) => Run(() => { action(); return true; });

        public static Task Run(Action action, Progressor progressor) => Run(action);

        public static Task<T> Run<T>(Func<T> function, Progressor progressor) => Run(function);

        public static Task<T> Run<T>(Func<T> function)
        {
            if (OnWorker)
            {
                try { return Task.FromResult(function()); }
                catch (Exception e) { return Task.FromException<T>(e); }
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Add(() =>
            {
                try { done.SetResult(function()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        public static Task Run(Func<Task> function) => Run(async () => { await function(); return true; });

        public static Task<T> Run<T>(Func<Task<T>> function)
        {
            // The work starts on the worker; its continuations return there through WorkerContext.
            return Run<Task<T>>(() => function()).Unwrap();
        }

        public static Task<T> Run<T>(Func<T> function, TaskCreationOptions creationOptions) => Run(function);

        /// <summary>Posts continuations of queued async work back onto the worker queue.</summary>
        private sealed class WorkerContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object? state)
            {
                if (OnWorker)
                    d(state);
                else
                    Run(() => d(state)).Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
