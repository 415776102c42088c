/*
 * A process-wide singleton that passes log messages on as events; when no handler is subscribed,
 * messages are dropped.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Cyvelio.GroundModel.Core.Services
{
    public class CoreLogMessageEventArgs : EventArgs
    {
        public string Message { get; }
        public LogLevel Level { get; }

        public CoreLogMessageEventArgs(string message, LogLevel level)
        {
            Message = message;
            Level = level;
        }
    }

    public sealed class CoreLogger
    {
        public event LogMessageHandler LogMessageEvent;
        /// <summary>
        /// Created eagerly when the type initialises; the private constructor leaves this as the
        /// only instance.
        /// </summary>
        private static readonly CoreLogger instance = new CoreLogger();

        // Private constructor to prevent instantiation
        private CoreLogger()
        {
        }

        public static CoreLogger Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Raises the event on the caller's thread, so each handler runs before Log returns.
        /// </summary>
        public void Log(string message, LogLevel level)
        {
            LogMessageEvent?.Invoke(this, new CoreLogMessageEventArgs(message, level));
        }

        public delegate void LogMessageHandler(object sender, CoreLogMessageEventArgs e);
    }
}
