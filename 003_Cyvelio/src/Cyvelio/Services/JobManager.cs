using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Framework.Dialogs;
using Cyvelio.Resources.Common;
using Microsoft.Extensions.Logging;

namespace Cyvelio.Services
{
    /// <summary>
    /// Queues background jobs and runs them on the thread pool, letting at most as many job steps
    /// run at once as the semaphore allows (10 by default).
    /// </summary>
    internal class JobManager : IJobManager
    {
        private SemaphoreSlim _locker = new SemaphoreSlim(10);
        private readonly Queue<JobInfo> _jobs = new Queue<JobInfo>();
        /// <summary>
        /// Exposes the live queue; finished jobs are never dequeued here, so it holds every job
        /// added.
        /// </summary>
        public Queue<JobInfo> WorkItems => _jobs;
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();
        public event EventHandler? JobAdded;

        public void OnJobAdded()
        {
            // Make a temporary copy of the event to avoid possibility of
            // a race condition if the last subscriber unsubs
            // right after the null check and before the event is raised.
            JobAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Waiters or holders of the old semaphore stay bound to it, so it is left to them rather
        /// than disposed; only steps that start waiting after this call see the new limit.
        /// </summary>
        public void Resize(int newSize)
        {
            _locker = new SemaphoreSlim(newSize);
        }

        /// <summary>
        /// Runs the functions in order as one job, taking and releasing a semaphore slot around
        /// each step so other jobs can interleave between steps.
        /// </summary>
        public async void Add(Func<TaskResult>[] funcs, string name, string description = "", string[]? funcInfo = null)
        {
            var cancelTokenSource = new CancellationTokenSource();
            var startTime = DateTime.Now;
            var taskInfo = new JobInfo
            {
                Id = Guid.NewGuid(),
                Name = name,
                Description = description,
                CancellationTokenSource = cancelTokenSource,
                StartAt = startTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                Progress = 0,
                State = JobState.Waiting,
            };

            // Enqueued before the task starts so listeners of JobAdded always find the job in
            // WorkItems.
            _jobs.Enqueue(taskInfo);
            taskInfo.Task = Task.Run(async () =>
            {
                var funcIdx = 0;
                var stepFailed = false;

                while (funcIdx < funcs.Length)
                {
                    var func = funcs[funcIdx];
                    // When given, funcInfo must be at least as long as funcs or the index throws.
                    var info = funcInfo != null ? funcInfo[funcIdx] : (funcIdx + 1).ToString();

                    var slotTaken = false;
                    // The slot is released to the semaphore it was taken from, even after a Resize.
                    var locker = _locker;

                    try
                    {
                        // Cancelling while waiting for a slot ends the job Cancelled, with no
                        // slot to release.
                        await locker.WaitAsync(cancelTokenSource.Token);
                        slotTaken = true;
                        // Checked again after getting a slot, because cancellation may arrive
                        // between the wait and this point.
                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                        _logger.LogInformation("Running job: " + info + "...");
                        taskInfo.State = JobState.Running;
                        // Progress reported is the fraction of steps already done, e.g. step 2 of
                        // 4 reports 50.
                        var progress = (int)((funcIdx / (double)funcs.Length) * 100.0);
                        taskInfo.ProgressUpdate(new JobProgress(progress, info));
                        var result = func();
                        if (result.Success)
                        {
                            _logger.LogInformation($"Job {taskInfo.Name} ended successfully: " + info);
                            taskInfo.UpdateDetail("Job: " + info  +" finished.");
                        }
                        else
                        {
                            // A failed result does not stop the loop; later steps still run, and
                            // the job ends Faulted after them.
                            stepFailed = true;
                            taskInfo.State = JobState.Faulted;
                            _logger.LogError($"Job {taskInfo.Name}: " + info + $" failed: {result.Message}.");
                            taskInfo.UpdateDetail($"Job {taskInfo.Name}: " + info + " failed: " + result.Message + ".");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Job " + taskInfo.Name + $" cancelled.");
                        taskInfo.State = JobState.Cancelled;
                        taskInfo.UpdateDetail("Job " + taskInfo.Name + $" cancelled.");
                        // Rethrowing ends the loop, so the remaining steps never run and the
                        // continuation sees the Cancelled state.
                        throw;
                    }
#pragma warning disable CA1031
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Job {taskInfo.Name}: " + info + $" got exception: " + ex.Message + ".");
                        taskInfo.State = JobState.Faulted;
                        taskInfo.UpdateDetail("Exception: " + ex.Message);
                        throw;
                    }
#pragma warning restore CA1031
                    finally
                    {
                        // Duration is measured from when the job was added, so it includes time
                        // spent waiting for slots.
                        var duration = DateTime.Now - startTime;
                        taskInfo.Duration = duration.ToString(@"hh\:mm\:ss");

                        // Reports 100 after every step, including failed ones, before the next
                        // step reports its own share.
                        taskInfo.ProgressUpdate(new JobProgress(100, info));

                        // Released in finally so a throwing step never keeps its slot.
                        if (slotTaken)
                            locker.Release();
                    }

                    funcIdx++;
                }

                // If the task went from Running -> Faulted or Cancelled we can't change the state like this.
                // A job stopped during its last step has done its work, so it ends as that step did.
                if (taskInfo.State == JobState.Running || taskInfo.State == JobState.Canceling)
                {
                    taskInfo.ProgressUpdate(new JobProgress(100, "Job " + taskInfo.Name + " ended."));
                    taskInfo.State = stepFailed ? JobState.Faulted : JobState.Success;
                }
            }).ContinueWith((t) =>
            {
                // The continuation runs on the synchronization context captured when Add was
                // called, so the message boxes appear on that thread.
                if (taskInfo.State == JobState.Success)
                { 
                    MessageBox.Show("Job " + taskInfo.Name + " ended successfully.");
                }
                else if (taskInfo.State == JobState.Faulted)
                {
                    MessageBox.Show("Job " + taskInfo.Name + " failed.");
                }
                else if (taskInfo.State == JobState.Cancelled)
                {
                    MessageBox.Show("Job " + taskInfo.Name + " cancelled.");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());

            OnJobAdded();
        }

        /// <summary>
        /// Single-function form: the function reports its own progress through the IProgress it is
        /// handed.
        /// </summary>
        public async void Add(Func<IProgress<JobProgress>, TaskResult> func, string name, string description = "")
        {
            var cancelTokenSource = new CancellationTokenSource();
            var taskInfo = new JobInfo
            {
                Id = Guid.NewGuid(),
                Name = name,
                Description = description,
                CancellationTokenSource = cancelTokenSource,
                State = JobState.Waiting
            };

            _jobs.Enqueue(taskInfo);
            // Progress<T> posts updates to the context captured here, the caller's (the UI thread),
            // so a job's reports reach its JobInfo one at a time and in order.
            var progressHandle = new Progress<JobProgress>(taskInfo.ProgressUpdate);
            taskInfo.Task = Task.Run(() =>
            {
                return EnterTask(taskInfo, cancelTokenSource.Token, func, progressHandle);
            });

            OnJobAdded();
        }

        /// <summary>
        /// Unlike the multi-step form, the start time is taken only after a slot is free, so
        /// Duration excludes waiting.
        /// </summary>
        private async Task EnterTask(JobInfo taskInfo, CancellationToken token,
            Func<IProgress<JobProgress>, TaskResult> func, IProgress<JobProgress> progressHandle)
        {
            var startTime = DateTime.Now;
            var slotTaken = false;
            // The slot is released to the semaphore it was taken from, even after a Resize.
            var locker = _locker;

            try
            {
                // Cancellation during the wait ends the job Cancelled, with no slot to release.
                await locker.WaitAsync(token);
                slotTaken = true;
                startTime = DateTime.Now;
                token.ThrowIfCancellationRequested();
                _logger.LogInformation("Running job " + taskInfo.Name + "...");
                taskInfo.StartAt = startTime.ToString("yyyy-MM-ddTHH:mm:ss");
                taskInfo.State = JobState.Running;
                var result = func(progressHandle);

                // A failed result sets Faulted without throwing, so the task itself completes
                // normally.
                taskInfo.State = result.Success ? JobState.Success : JobState.Faulted;
                if (result.Success)
                {
                    _logger.LogInformation($"Job {taskInfo.Name} finished: {result.Message}.");
                }
                else
                {
                    var msg = "Job " + taskInfo.Name + " failed: " + result.Message;
                    _logger.LogError(msg);
                    taskInfo.UpdateDetail(msg);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Stopping job " + taskInfo.Name + ".");
                taskInfo.State = JobState.Cancelled;
                throw;
            }
#pragma warning disable CA1031
            catch (Exception e)
            {
                _logger.LogError(e, "Faulted job " + taskInfo.Name + ".");
                taskInfo.State = JobState.Faulted;
                throw;
            }
#pragma warning restore CA1031
            finally
            {
                var duration = DateTime.Now - startTime;
                taskInfo.Duration = duration.ToString(@"hh\:mm\:ss");
                if (slotTaken)
                    locker.Release();
            }
        }
    }

    public class TaskResult
    {
        public bool Success { get; set; }

        public string? Message { get; set; }

        public TaskResult(bool isSuccess, string? message = "")
        {
            Success = isSuccess;
            Message = message;
        }
    }
    
}
