/*
 * Produces salted hashes as Base64 strings and checks plaintext against them. Encrypt appends the
 * UTF-8 salt bytes to the UTF-8 data, hashes the result with one shared HashAlgorithm instance
 * under a lock, and stores the salt after the hash. CompareStringToHash recovers that salt through
 * ExtractSalt when none is passed, rehashes the data and compares the two strings with
 * FixedTimeEquals.
 */
using Assemble.Common.Core.Utility;
using Assemble.Common.Extensions;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Assemble.Common.Security
{
    public class HashGenerator : IHashGenerator
    {
        /// <summary>
        /// Shared by every call on this instance, so each use of it has to go through _lock.
        /// </summary>
        private readonly HashAlgorithm _hashAlgorithm;

        /// <summary>
        /// The default uses whatever algorithm NetCoreCompability.CreateSha512 returns.
        /// </summary>
        public HashGenerator() : this(NetCoreCompability.CreateSha512())
        {
        }

        private readonly object _lock = new object();

        public HashGenerator(HashAlgorithm hashAlgorithm)
        {
            _hashAlgorithm = hashAlgorithm;
        }

        /// <summary>
        /// Generates a random seed of the length specified.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public string GenerateSalt(int length)
        {
            // The result is the Base64 form of length random bytes, so it is 4*ceil(length/3)
            // characters long; a length of 4 gives 8 characters.
            byte[] saltBytes = new byte[length];
            NetCoreCompability.CreateRandomNumberGenerator().GetBytes(saltBytes);
            return Convert.ToBase64String(saltBytes);
        }

        #region IEncrypt Members

        public string Encrypt(string data, string salt = "")
        {
            if (string.IsNullOrEmpty(salt))
            {
                // A generated salt is not returned separately, so callers can only get it back by
                // reading it from the output with ExtractSalt.
                salt = GenerateSalt(4);
            }

            var saltBytes = Encoding.UTF8.GetBytes(salt);

            // If salt is empty, generate some random bytes to use
            if (saltBytes.Length == 0)
            {
                var minSize = 4;
                var maxSize = 8;
                var size = new Random().Next(minSize, maxSize);
                saltBytes = new byte[size];

                NetCoreCompability.CreateRandomNumberGenerator()
                    .GetNonZeroBytes(saltBytes);
            }

            var dataBytes = Encoding.UTF8.GetBytes(data);

            // To hash, we will append the salt.
            var inputBytes = new byte[dataBytes.Length + saltBytes.Length];
            for (var i = 0; i < dataBytes.Length; i++)
            {
                inputBytes[i] = dataBytes[i];
            }

            for (var i = 0; i < saltBytes.Length; i++)
            {
                inputBytes[dataBytes.Length + i] = saltBytes[i];
            }

            // Because we're using a common instance owned by this Security object we need to lock it here
            // so we don't get two calls to this method at the same time.
            // We need to do this instead of creating a new instance each time because it's faster and creates less
            // garbage (new instances create a bunch of garbage that has to be cleaned up).
            byte[] hashBytes;
            lock (this._lock)
            {
                hashBytes = _hashAlgorithm.ComputeHash(inputBytes);
            }

            // The hash and salt are concatenated.
            // At this point, the length is fixed (64 bytes for SHA512)
            var hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];
            for (var i = 0; i < hashBytes.Length; i++)
            {
                hashWithSaltBytes[i] = hashBytes[i];
            }

            for (var i = 0; i < saltBytes.Length; i++)
            {
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];
            }

            // Convert result into a base64-encoded string.
            return Convert.ToBase64String(hashWithSaltBytes);
        }

        /// <summary>
        /// Hashes a string with the given salt and compares the hashed results.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="hashValue"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        public bool CompareStringToHash(string data, string hashValue, string salt)
        {
            // An explicit salt must be the exact string that was used when hashing; the salt is
            // read from hashValue only when this argument is empty.
            if (string.IsNullOrEmpty(salt) && hashValue != null)
            {
                salt = ExtractSalt(hashValue);
            }

            var encrptedPasswordData = Encrypt(data, salt);
            return FixedTimeEquals(hashValue, encrptedPasswordData);
        }

        private string ExtractSalt(string hashValue)
        {
            try
            {
                var bytes = Convert.FromBase64String(hashValue);
                // Everything past the hash length (HashSize in bits divided by 8) is taken as the
                // salt. Malformed Base64, or a value no longer than the hash, yields an empty
                // salt, and Encrypt then hashes with a fresh random salt.
                var hashLength = _hashAlgorithm.HashSize / 8;
                return bytes.Length > hashLength
                    ? Encoding.UTF8.GetString(bytes, hashLength, bytes.Length - hashLength)
                    : string.Empty;
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        private static bool FixedTimeEquals(string left, string right)
        {
            if (left == null || right == null)
            {
                // Two nulls count as equal; a null never equals a string.
                return left == right;
            }

            // The length mismatch is folded into diff and the loop has no early exit, so the work
            // depends only on the shorter length and not on where the strings differ.
            int diff = left.Length ^ right.Length;
            for (var i = 0; i < left.Length && i < right.Length; i++)
            {
                diff |= left[i] ^ right[i];
            }

            return diff == 0;
        }
        #endregion IEncrypt Members
    }
}
