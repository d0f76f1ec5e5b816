/*
 * Minimal abstraction that returns a configuration string for a key.
 */
namespace FenleNo.Interfaces
{
    public interface IConfigWrapper
    {
        string Get(string key);
    }
}
