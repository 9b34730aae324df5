/*
 * Computes the SHA-256 digest of a byte array, always 32 bytes, with a new hasher on each call.
 */
using System.Security.Cryptography;

namespace Elnerex.IO.Hash
{
    /// <summary>
    /// SHA-256 hash provider.
    /// </summary>
    public class SHA256Hash : IHashProvider
    {
        public byte[] ComputeHash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }
    }
}
