/*
 * Exposes the current and latest database version as strings, leaving any comparison to callers.
 */
namespace Assemble.Data.Interfaces;

public interface IDatabaseVersionRepository
{
	string GetCurrentDatabaseVersion();

	string GetLatestDatabaseVersion();
}
