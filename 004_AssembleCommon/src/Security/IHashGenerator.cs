/*
 * Makes salts, turns data plus a salt into a string, and checks data against a stored hash.
 */
namespace Assemble.Common.Security
{
    public interface IHashGenerator
    {
        string Encrypt(string data, string salt);
        string GenerateSalt(int length);
        bool CompareStringToHash(string data, string hash, string salt);
    }
}
