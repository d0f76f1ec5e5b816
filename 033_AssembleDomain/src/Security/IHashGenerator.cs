/*
 * Hashes data with a salt, creates salts of a requested length, and checks data against a stored
 * hash and salt.
 */
namespace Assemble.Domain.Security
{
    public interface IHashGenerator
    {
        string Encrypt(string data, string salt);
        string GenerateSalt(int length);
        bool CompareStringToHash(string data, string hash, string salt);
    }
}
