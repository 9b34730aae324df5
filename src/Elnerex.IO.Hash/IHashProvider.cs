namespace Elnerex.IO.Hash
{
    /// <summary>
    /// Computes a hash of a byte array.
    /// </summary>
    public interface IHashProvider
    {
        byte[] ComputeHash(byte[] data);
    }
}
