/*
 * Maps a connection object to the DatabaseType that the SQL builders' Create factories accept.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Assemble.Data.SqlBuilder;

public static class DatabaseTypeExtensions
{
    public static DatabaseType GetDatabaseType(this AssembleSqlConnection connection)
    {
        // The wrapper is resolved through its Underlying connection, using the IDbConnection
        // overload below.
        return connection.Underlying.GetDatabaseType();
    }
    
	public static DatabaseType GetDatabaseType(this IDbConnection connection)
	{
		if (connection == null)
		{
			throw new ArgumentNullException("connection");
		}
        // Only these two connection types map to SqlServer; any other type throws
        // ArgumentOutOfRangeException.
        if (connection is SqlConnection || connection is AssembleSqlConnection)
        {
            return DatabaseType.SqlServer;
        }
		throw new ArgumentOutOfRangeException("connection", "Unknown connection type.");
	}
}
