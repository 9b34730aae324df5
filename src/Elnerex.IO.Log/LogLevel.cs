namespace Elnerex.IO.Log
{
    /// <summary>
    /// Severity of a log entry.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        XSLTInfo,
        Metric,
        Error
    }
}
