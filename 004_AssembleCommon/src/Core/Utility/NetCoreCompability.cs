/*
 * Creates fresh SHA-512 and random number generator instances. Each call returns a new disposable
 * object that the caller owns.
 */
using System.Security.Cryptography;

namespace Assemble.Common.Core.Utility
{
    public static class NetCoreCompability
    {
        public static HashAlgorithm CreateSha512()
        {
            return SHA512.Create();
        }

        public static RandomNumberGenerator CreateRandomNumberGenerator()
        {
            return RandomNumberGenerator.Create();
        }
    }
}
