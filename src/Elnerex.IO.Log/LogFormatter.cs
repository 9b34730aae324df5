using System;

namespace Elnerex.IO.Log
{
    /// <summary>
    /// Formats a log entry as one line: time, level, entry type, entry and an optional description.
    /// </summary>
    public static class LogFormatter
    {
        public static string LogWithDescription(LogLevel level, string entry, string entryType, string description)
        {
            return LogWithType(level, entry, entryType) + " - " + description;
        }

        public static string LogWithType(LogLevel level, string entry, string entryType)
        {
            return DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] [" + entryType + "] " + entry;
        }
    }
}
