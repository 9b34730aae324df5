using System.Diagnostics;

namespace Elnerex.IO.Log
{
    /// <summary>
    /// Direction of a delta written to the debug information.
    /// </summary>
    public enum DebugInfoType
    {
        Upload,
        Download
    }

    /// <summary>
    /// Writes the deltas sent and received to the trace, for diagnostics. Off unless the
    /// "ElnerexDebugInfo" switch is turned on in the application's configuration.
    /// </summary>
    public static class DebugInfoManager
    {
        private static readonly BooleanSwitch DebugInfoSwitch = new BooleanSwitch("ElnerexDebugInfo", "Sent and received deltas");

        public static bool IsEnabled()
        {
            return DebugInfoSwitch.Enabled;
        }

        public static void LogDebugInfo(string message, DebugInfoType type)
        {
            Trace.WriteLine(type + ": " + message);
        }
    }
}
