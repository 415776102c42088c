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
		Success
	}

	public interface IJobManager
	{
		/// <summary>
		/// The worker function takes a progress reporter of JobProgress as parameter and returns a TaskResult.
		/// </summary>
		void Add(Func<IProgress<Services.JobProgress>, TaskResult> func, string name, string description = "");

		/// <summary>
		/// Each function in the array runs without a progress reporter. When funcInfo is given, it
		/// is expected to line up with funcs by index.
		/// </summary>
		void Add(Func<TaskResult>[] funcs, string name, string description = "", string[] funcInfo = null);

		/// <summary>
		/// Resize the workqueue size
		/// </summary>
		void Resize(int newSize);

		/// <summary>
		/// The queue is returned directly, so callers can see items in the Waiting state before
		/// they run.
		/// </summary>
		Queue<Cyvelio.Services.JobInfo> WorkItems { get; }

		event EventHandler JobAdded;
	}
}
