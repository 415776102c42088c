/*
 * Defines job states and a job manager that queues single progress-reporting jobs or arrays of
 * task functions. The manager exposes its work queue, can be resized and raises JobAdded. InQueue
 * and Completed alias Waiting and Success.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio.Services
{
    public enum JobState
    {
        Waiting,
        Running,
        Faulted,
        Cancelled,
        Success,
        Canceling,
        InQueue = Waiting,
        Completed = Success
    }

    public interface IJobManager
    {
        void Add(Func<IProgress<JobProgress>, TaskResult> func, string name, string description = "");

        void Add(Func<TaskResult>[] funcs, string name, string description = "", string[] funcInfo = null);

        void Resize(int newSize);

        Queue<JobInfo> WorkItems { get; }

        event EventHandler JobAdded;
    }
}
