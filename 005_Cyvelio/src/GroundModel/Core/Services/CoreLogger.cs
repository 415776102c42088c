/*
 * A process-wide singleton that forwards each log call as an event to its subscribers; the logger
 * itself stores and writes nothing.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Cyvelio.GroundModel.Core.Services
{
    public class CoreLogMessageEventArgs(string message, LogLevel level) : EventArgs
    {
        public string Message { get; } = message;
        public LogLevel Level { get; } = level;
    }

    public sealed class CoreLogger
    {
        private static readonly CoreLogger instance = new();
        private CoreLogger() { }
        public static CoreLogger Instance => instance;

        public delegate void LogMessageHandler(object sender, CoreLogMessageEventArgs e);
        public event LogMessageHandler? LogMessageEvent;

        public void Log(string message, LogLevel level)
        {
            // With no subscriber the event is null and the call does nothing.
            LogMessageEvent?.Invoke(this, new CoreLogMessageEventArgs(message, level));
        }
    }
}
