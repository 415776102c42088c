/*
 * Keeps the saved cloud connections keyed by string. It offers add, remove and save operations and
 * an event that announces changes to the set.
 */
using Cyvelio.Models;
using Cyvelio.Services;
using System;
using System.Collections.Generic;

namespace Cyvelio.Services
{
    public interface ICloudConnectionService
    {
        IDictionary<string,ICloudConnectionConfig> Connections { get; set; }
        void Add(ICloudConnectionConfig config);
        void Remove(ICloudConnectionConfig config);
        void Save();
        event EventHandler<ServiceChangedEventArgs> ServiceChanged;
    }
}
