namespace Wildcat.AceClient
{
    /// <summary>
    /// Log categories used as entry types.
    /// </summary>
    public static class LogCategoryHint
    {
        public const string XSLT = "XSLT";
    }
}
