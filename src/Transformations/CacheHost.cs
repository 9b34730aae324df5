/*
 * Keeps binary blobs as files under one shared directory, each file named by a hash key. The
 * directory is set through SetExternalBinariesDirectory. BinaryPath turns a key into a file path,
 * HasBinary checks that the file exists, and CacheBinary writes it, creating the directory when
 * needed through RefreshPath. The directory path and the lock are static, so every instance reads
 * and writes the same directory under the same guard.
 */
using System;
using System.IO;
using Elnerex.IO.Log;

namespace Elnerex.Wildcat.AceClient.Transformations
{
    internal class CacheHost
    {
        internal static void SetExternalBinariesDirectory(string path)
        {
            __BinariesPath = path;
        }

        private static void RefreshPath()
        {
            // If the directory can't be created, the error is logged and swallowed. The write that
            // follows in CacheBinary then fails and is logged there.
            if (!Directory.Exists(__BinariesPath))
            {
                try
                {
                    Directory.CreateDirectory(__BinariesPath);
                }
                catch (Exception e)
                {
                    ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT",
                        () => LogFormatter.LogWithDescription(LogLevel.Info,
                            "Exception: " + e.Message + " when creating binary directory: " + __BinariesPath,
                            "XSLT", "CacheHost.RefreshPath"));
                }
            }
        }

        internal static string BinaryPath(string hash)
        {
            // Rejecting empty keys and keys with invalid file name characters (these include path
            // separators) keeps a key from naming a file outside the directory.
            if (string.IsNullOrEmpty(hash) || hash.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Binary key is not a valid file name: " + hash, "hash");
            }

            // Example: directory C:\bins and key abc give C:\bins\abc.bin.
            return __BinariesPath + DirectorySeparator + hash + BinaryExtension;
        }

        internal bool HasBinary(string hash)
        {
            var path = BinaryPath(hash);
            var hasBinary = false;

            lock (__CacheGuard)
            {
                hasBinary = File.Exists(path);
            }

            return hasBinary;
        }

        internal void CacheBinary(string key, byte[] data)
        {
            lock (__CacheGuard)
            {
                // Any failure here is logged and not rethrown, including the ArgumentException
                // that BinaryPath throws for a bad key.
                try
                {
                    var path = BinaryPath(key);

                    // An empty array writes no file, so HasBinary stays false for that key.
                    if (data.Length > 0)
                    {
                        RefreshPath();
                        File.WriteAllBytes(path, data);
                    }
                }
                catch (Exception e)
                {
                    ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT",
                        () => LogFormatter.LogWithDescription(LogLevel.Error,
                            "Exception: " + e.Message + " when caching binary: " + key,
                            "XSLT", "CacheHost.CacheBinary"));
                }
            }
        }

        /// <summary>
        /// Static, so HasBinary and CacheBinary calls on any instance are serialized against each
        /// other.
        /// </summary>
        internal static object __CacheGuard = new object();

        private const string DirectorySeparator = @"\";
        private const string BinaryExtension = ".bin";
        private static string __BinariesPath;
    }
}
