/*
 * A row for the message list, holding a log level and text. Create stamps Date with the local time
 * of the call as HH:mm:ss, and LogLevelString gives the level's enum name.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Cyvelio.UI {
    public class MessageItem {
        public string Date { get; set; }
        public LogLevel LogLevelCode { get; set; }
        public string LogLevelString => LogLevelCode.ToString();
        public string Message { get; set; }

        public static MessageItem Create(DateTime date, LogLevel level, string message) {
            var localDateString = DateTime.Now.ToString("HH:mm:ss");
            return new MessageItem { Date = localDateString, LogLevelCode = level, Message = message };
        }
    }
}
