/*
 * Runs named jobs on the thread pool, at most ten at a time, and records each job's progress in a
 * JobInfo. Add creates the JobInfo, queues it for callers reading WorkItems, starts the work with
 * Task.Run and raises JobAdded. EnterTask then waits for a semaphore slot, runs the delegate and
 * sets State, StartAt and Duration as the job moves from Waiting to Running to a final state.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvelio.Services
{
    public interface IBackgroundJobManager
    {
        void Add(Func<TaskResult> func, string name, string description = "");
        Queue<JobInfo> WorkItems { get; }
        event EventHandler JobAdded;
    }

    internal class BackgroundJobManager : IBackgroundJobManager
    {
        /// <summary>
        /// The initial count of 10 caps how many jobs run at once; any further jobs wait in
        /// EnterTask until a running job releases its slot.
        /// </summary>
        private readonly SemaphoreSlim _locker = new SemaphoreSlim(10);
        private readonly Queue<JobInfo> _jobs = new Queue<JobInfo>();
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        public Queue<JobInfo> WorkItems => _jobs;

        public event EventHandler? JobAdded;
        public void OnJobAdded()
        {
            JobAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The JobInfo is enqueued before its task starts, so handlers of JobAdded already find it
        /// in WorkItems.
        /// </summary>
        public async void Add(Func<TaskResult> func, string name, string description = "")
        {
            _logger.LogInformation("Adding job " + name);

            var cancellationTokenSource = new CancellationTokenSource();
            var taskInfo =
                new JobInfo
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    Description = description,
                    CancellationTokenSource = cancellationTokenSource,
                    State = JobState.Waiting
                };

            _jobs.Enqueue(taskInfo);

            taskInfo.Task = Task.Run( () => EnterTask(taskInfo, cancellationTokenSource.Token, func) );

            OnJobAdded();

        }

        private async Task EnterTask(JobInfo taskInfo, CancellationToken token, Func<TaskResult> func)
        {


            // If the job's token is cancelled while it waits here, the exception is thrown before
            // the try block, so no slot is released for a slot that was never taken.
            await _locker.WaitAsync(token);

            var start = DateTime.Now;

            try
            {
                token.ThrowIfCancellationRequested();

                _logger.LogInformation("Running job " + taskInfo.Name + "...");
                taskInfo.StartAt = start.ToString("yyyy-MM-ddTHH:mm:ss");

                taskInfo.State = JobState.Running;
                var result = func.Invoke();
                // A delegate that returns normally ends as Success or Faulted according to
                // result.Success; exceptions are handled in the catch blocks below.
                taskInfo.State = result.Success ? JobState.Success : JobState.Faulted;

                _logger.LogInformation($"Job {taskInfo.Name} finished: {result.Message}.");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Stopping job " + taskInfo.Name + ".");
                taskInfo.State = JobState.Cancelled;
                // Rethrowing leaves the stored Task cancelled or faulted for anyone who awaits it.
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Faulted job " + taskInfo.Name + ".");
                taskInfo.State = JobState.Faulted;
                throw;
            }
            finally
            {
                var timeSpan = DateTime.Now - start;
                // Measured from when the slot was acquired; for example, 75 seconds gives
                // "00:01:15".
                taskInfo.Duration = timeSpan.ToString(@"hh\:mm\:ss");

                // Runs on every path once the slot is held, so a failing job never keeps one of
                // the ten slots.
                _locker.Release();
            }
        }
    }
}
