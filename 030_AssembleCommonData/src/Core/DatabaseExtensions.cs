/*
 * Detects PostgreSQL by a Host= substring in the connection string and picks matching boolean
 * literals for SQL text. A null string, connection or connection string counts as not PostgreSQL,
 * which gives the literals 1 and 0.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Extensions.Primitives;
using NHibernate;

namespace Assemble.Common.Data.Core;

public static class DatabaseExtensions
{
    public static bool IsPostgres(this string connectionString)
    {
        // The substring match is case-sensitive, so a string containing only host= is not
        // detected.
        return connectionString?.Contains("Host=") ?? false;
    }
    
    public static bool IsPostgres(this IDbConnection conn)
    {
        if (conn == null) 
            return false;
        var connectionString = conn.ConnectionString;
        return connectionString?.IsPostgres() ?? false;
    }

    public static bool IsPostgres(this ISession session)
    {
        var conn = session.Connection;
        return conn?.IsPostgres() ?? false;
    }
    
    public static string SqlTrue(this IDbConnection conn)
    {
        return IsPostgres(conn) ? "true" : "1";
    }
    
    public static string SqlFalse(this IDbConnection conn)
    {
        return IsPostgres(conn) ? "false" : "0";
    }
}
