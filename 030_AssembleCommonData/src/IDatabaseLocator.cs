/*
 * Supplies the database name that OpenConnection writes into the connection's initial catalog.
 */
namespace Assemble.Common.Data {
    public interface IDatabaseLocator {
        string GetDatabaseName();
    }
}
