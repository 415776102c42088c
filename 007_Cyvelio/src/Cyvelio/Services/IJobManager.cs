/*
 * Queues named background jobs, either as one function that reports JobProgress or as an array of
 * functions with optional per-function info. It exposes the pending queue, allows resizing and
 * raises JobAdded. JobState lists the states a job passes through.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Cyvelio.Services
{
    public interface IJobManager
    {
        void Add(Func<IProgress<JobProgress>, TaskResult> func,  string name, string description = "");
        void Add(Func<TaskResult>[] funcs,  string name, string description = "", string[] funcInfo = null);
        void Resize(int newSize);
        Queue<JobInfo> WorkItems { get; }
        event EventHandler JobAdded;
    }

    public enum JobState
    {
        Waiting,
        Running,
        Faulted,
        Cancelled,
        Success
    }
}
