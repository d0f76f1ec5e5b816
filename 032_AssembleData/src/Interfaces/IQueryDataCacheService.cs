using System.Data;

using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;

namespace Assemble.Data.Interfaces;

/// <summary>
/// Allows querying a specific cache implementation (interface allows for easy mocking).
/// </summary>
public interface IQueryDataCacheService
{
	/// <summary>
	/// The query getter.
	/// </summary>
	/// <param name="sql">The sql statement.</param>
	/// <param name="query">The query.</param>
	/// <returns>Data Reader to read the data.</returns>
	IDataReader Get(string sql, Query query);

	/// <summary>
	/// Deletes a specific table.
	/// </summary>
	/// <param name="columnName">column name.</param>
	void Delete(string columnName);
}
