/*
 * Passes the library's messages to one log4net logger, with one method per level and a formatted
 * variant of most. Two variants tag the text. DebugFormat puts the debug flag's name in brackets
 * before the format. ErrorEvent puts the event identifier's name in brackets before the message.
 */
using System;
using log4net;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// The library's log, written through log4net.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Event identifiers of logged events.
        /// </summary>
        public enum EventID
        {
            ERROR = 1,
        }

        private static readonly ILog log = LogManager.GetLogger("Melretro.SQLsafe.Shared");

        public static void Debug(string message) { log.Debug(message); }

        public static void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }

        public static void DebugFormat(DebugFlag flag, string format, params object[] args)
        {
            // The tag is joined before formatting, so args fill only the placeholders of format.
            // The check skips building that string when debug output is off.
            if (log.IsDebugEnabled)
                log.DebugFormat("[" + flag + "] " + format, args);
        }

        public static void Error(string message) { log.Error(message); }

        public static void Error(string message, Exception exception) { log.Error(message, exception); }

        public static void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }

        /// <summary>
        /// string.Format renders the enum by name, so ERROR gives "[ERROR] message".
        /// </summary>
        public static void ErrorEvent(EventID eventId, string message) { log.Error(string.Format("[{0}] {1}", eventId, message)); }

        public static void Info(string message) { log.Info(message); }

        public static void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }

        public static void Warn(string message) { log.Warn(message); }

        public static void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
    }

    /// <summary>
    /// Debug categories that a debug message can be tagged with.
    /// </summary>
    public enum DebugFlag
    {
        ServiceLevel2,
    }
}
