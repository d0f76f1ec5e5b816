/*
 * Contract for proxy settings that hold the address as a string and can save it.
 */
namespace Assemble.Publisher.Common.Models
{
    public interface IProxyServerSettings
    {
        bool UseDefaultWebProxy { get; set; }
        string ProxyAddress { get; set; }
        void Save();
    }
}
