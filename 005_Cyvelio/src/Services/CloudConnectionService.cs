/*
 * Declares a string-keyed registry of cloud connection configs with add, remove, save, connect and
 * default selection. ServiceChanged reports a status flag and a message.
 */
using Cyvelio.Models;
using System;
using System.Collections.Generic;

namespace Cyvelio.Services
{
    public class ServiceChangedEventArgs :EventArgs
    {
        public bool Status { get; set; }
        public string Message { get; set; }
    }

    public interface ICloudConnectionService
    {
        IDictionary<string, ICloudConnectionConfig> Connections { get; set; }

        void Add(ICloudConnectionConfig config);
        void Remove(ICloudConnectionConfig config);
        void Save();
        void Connect(ICloudConnectionConfig config);
        ICloudConnectionConfig GetDefault();
        void SetDefault(ICloudConnectionConfig config);

        event EventHandler<ServiceChangedEventArgs> ServiceChanged;
    }
}
