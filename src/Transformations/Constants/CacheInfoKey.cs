namespace Elnerex.Wildcat.AceClient.Transformations.Constants
{
    /// <summary>
    /// Local key for class constants
    /// </summary>
    internal struct CacheInfoKey
    {
        /// <summary>Pair (first) of hash lists for global objects or relationships</summary>
        internal static string ConnectionZero = "<C0>";
        /// <summary>Pair (second) of hash lists for global objects or relationships</summary>
        internal static string ConnectionOne = "<C1>";
        /// <summary>Location of weights for objects</summary>
        internal static string Weights = "Weights";
        /// <summary>Global hashes, nodes and relationships</summary>
        internal static string GlobalHashes = "GlobalHashes";
        /// <summary>Local hashes, nodes related to global level nodes</summary>
        internal static string LocalHashes = "LocalHashes";
        /// <summary>Only use Id links</summary>
        internal static string RootIds = "RootIds";
        /// <summary>T node sequence for denali model</summary>
        internal static string DenaliModelLastTNum = "DenaliModelLastTNum";
        /// <summary>T node sequence for mindmanager model</summary>
        internal static string MindManagerModelLastTNum = "MindManagerModelLastTNum";
        /// <summary>Length of ids in bytes</summary>
        internal static int IdLength = 24;
        /// <summary> Length of hash lists in bytes</summary>
        internal static int HashLength = 64;
        /// <summary>Constants folder entry for AMG paths.</summary>
        internal static string Relationship = "Relationship";
    }
}
