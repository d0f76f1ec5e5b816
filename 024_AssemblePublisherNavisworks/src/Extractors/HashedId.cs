/*
 * Turns a string into a non-negative numeric id. GetHash takes its UTF-16 bytes, hashes them with
 * one shared SHA-256 instance, reads the first four bytes as a 32-bit integer and returns its
 * absolute value. Id returns 0 for the string "0" without hashing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public class HashedId
    {
        public string HashString { get; set; }
        
        private static readonly SHA256CryptoServiceProvider Hash = new SHA256CryptoServiceProvider();
        
        public static long GetHash(string stringToHash)
        {
            var bytes = Encoding.Unicode.GetBytes(stringToHash);
            
            return Math.Abs(BitConverter.ToInt32(Hash.ComputeHash(bytes), 0));
        }

        public long Id
        {
            get
            {
                if (HashString == "0")
                {
                    return 0;
                }
                return GetHash(HashString);
            }
        }
    }
}
