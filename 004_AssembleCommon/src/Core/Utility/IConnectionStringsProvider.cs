/*
 * A read-only lookup from a connection string name to its value.
 */
namespace Assemble.Common.Core.Utility
{
    public interface IConnectionStringsProvider
    {
        string this[string connectionStringName] { get; }
    }
}
