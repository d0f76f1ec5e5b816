/*
 * Derives a non-negative 64-bit id from a string by SHA-256 hashing its UTF-16 bytes and reading
 * the first eight bytes of the digest as a long; the string "0" maps directly to 0.
 */
using System.Security.Cryptography;
using System.Text;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class HashedId
{
    private static readonly SHA256CryptoServiceProvider Hash = new();
    public string HashString { get; set; }

    public long Id => HashString == "0" ? 0 : GetHash(HashString);

    private static long GetHash(string stringToHash)
    {
        var data = Encoding.Unicode.GetBytes(stringToHash);
        return Math.Abs(BitConverter.ToInt64(Hash.ComputeHash(data), 0));
    }
}
