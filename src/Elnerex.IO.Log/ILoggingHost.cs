using System;

namespace Elnerex.IO.Log
{
    /// <summary>
    /// Receives log entries. The message is built only when the host calls it.
    /// </summary>
    public interface ILoggingHost
    {
        void Log(LogLevel level, string entryType, Func<string> message);
    }
}
