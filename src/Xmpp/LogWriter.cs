/*
 * Sends error, info and debug entries from the XMPP client code to the shared client log writer
 * and turns a category value into a short entry-type label. Each public method fixes a log level
 * and resolves the category. It then hands off to one of two private Log overloads, one with a
 * description and one without. Those overloads do nothing when ClientLogManager.LogWriter is null.
 * Otherwise they pass the message as a delegate that calls LogFormatter, rather than as a finished
 * string.
 */
using Elnerex.IO.Log;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    /// <summary>
    /// Provides simplified exception logging for the static XMPP client code.
    /// </summary>
    internal static class LogWriter
    {
        public static void LogInternalError(string description, AceClientLogCategory category = AceClientLogCategory.Xmpp)
        {
            // The entry text is fixed, so every internal error shares one heading and the
            // specifics travel in the description.
            LogError("XMPP client internal error", description, category);
        }

        public static void LogError(string entry, string description, AceClientLogCategory category = AceClientLogCategory.Xmpp)
        {
            Log(LogLevel.Error, entry, description, GetEntryType(category));
        }

        public static void LogError(string entry, AceClientLogCategory category = AceClientLogCategory.Xmpp)
        {
            Log(LogLevel.Error, entry, GetEntryType(category));
        }

        public static void LogInfo(string entry, string description, AceClientLogCategory category = AceClientLogCategory.Xmpp)
        {
            Log(LogLevel.Info, entry, description, GetEntryType(category));
        }

        public static void LogDebugInfo(string entry, string description, AceClientLogCategory category = AceClientLogCategory.Xmpp)
        {
            Log(LogLevel.Debug, entry, description, GetEntryType(category));
        }
        public static void LogDebugInfo(string entry, AceClientLogCategory category = AceClientLogCategory.Xmpp)
        {
            Log(LogLevel.Debug, entry, GetEntryType(category));
        }

        private static void Log(LogLevel logLevel, string entry, string description, string entryType)
        {
            // With no writer configured, logging is skipped silently instead of failing, so
            // callers need no guard of their own.
            if (ClientLogManager.LogWriter != null)
            {
                // Formatting is wrapped in a lambda, so LogFormatter runs only when the writer
                // invokes the delegate, not at the call site.
                ClientLogManager.LogWriter.Log(logLevel, entryType, () => LogFormatter.LogWithDescription(logLevel, entry, entryType, description));
            }
        }

        private static void Log(LogLevel logLevel, string entry, string entryType)
        {
            if (ClientLogManager.LogWriter != null)
            {
                ClientLogManager.LogWriter.Log(logLevel, entryType, () => LogFormatter.LogWithType(logLevel, entry, entryType));
            }
        }

        private static string GetEntryType(AceClientLogCategory category)
        {
            // Starts empty so that a category outside the three handled cases yields an empty
            // entry type instead of throwing.
            string entryType = string.Empty;

            switch (category)
            {
                case AceClientLogCategory.Xmpp:
                    entryType = "XMPP";
                    break;
                case AceClientLogCategory.Xslt:
                    entryType = "XSLT";
                    break;
                case AceClientLogCategory.Com:
                    entryType = "COM";
                    break;
                default:
                    break;
            }

            return entryType;
        }
    }
}
