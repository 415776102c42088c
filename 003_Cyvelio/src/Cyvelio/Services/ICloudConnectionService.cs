/*
 * Holds connection configs keyed by string, lets callers add, remove and persist them, and raises
 * ServiceChanged for listeners.
 */
using System;
using System.Collections.Generic;

using Cyvelio.Models;

namespace Cyvelio.Services
{
	public interface ICloudConnectionService
	{
		IDictionary<string, ICloudConnectionConfig> Connections { get; set; }

		void Add(ICloudConnectionConfig config);

		void Remove(ICloudConnectionConfig config);

		void Save();

		event EventHandler<ServiceChangedEventArgs> ServiceChanged;
	}
}
