using System;
using System.Diagnostics;

namespace Elnerex.IO.Log
{
    /// <summary>
    /// Holds the process-wide log writer. It is never null: by default entries go to
    /// System.Diagnostics.Trace.
    /// </summary>
    public static class ClientLogManager
    {
        private static ILoggingHost _logWriter = new TraceLoggingHost();

        public static ILoggingHost LogWriter
        {
            get { return _logWriter; }
            set { _logWriter = value ?? new TraceLoggingHost(); }
        }

        private sealed class TraceLoggingHost : ILoggingHost
        {
            public void Log(LogLevel level, string entryType, Func<string> message)
            {
                Trace.WriteLine(message());
            }
        }
    }
}
