using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;
using Assemble.Public.Logging;
using Assemble.Data.Interfaces;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    public class MigsharpDatabaseVersionRepository : IDatabaseVersionRepository
    {
        private readonly AssembleSqlConnection _connection;
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// The highest applied timestamp for the Default module. MAX over no rows gives NULL, which
        /// comes back as DBNull.
        /// </summary>
        private const string MigsharpVersionSelect = "SELECT Max([Timestamp]) FROM [dbo].[MigSharp] WHERE Module = 'Default'";

        public MigsharpDatabaseVersionRepository(AssembleSqlConnection connection)
        {
            _connection = connection;
        }

        public string GetCurrentDatabaseVersion()
        {
            using (var get = _connection.CreateCommand(MigsharpVersionSelect))
            {
                // The direct cast requires the Timestamp column to be a string type; any other
                // type throws InvalidCastException. DBNull from an empty table gives null.
                var result = get.ExecuteScalar();
                var version = result is DBNull ? null : (string)result;
               return version;
            }
        }

        /// <summary>
        /// Returns the timestamp of the latest migration.
        /// </summary>
        public string GetLatestDatabaseVersion()
        {
            return "201205181134";
        }

        /// <summary>
        /// Returns the timestamp of the given Migration Type.
        /// </summary>
        public static long GetTimestamp(Type migration)
        {
            if (migration == null)
            {
                throw new ArgumentNullException("migration");
            }

            // Takes the trailing run of digits in the type name, e.g. Migration201205181134 gives
            // 201205181134.
            Match match = Regex.Match(migration.Name, @"(\d+)$");
            if (!match.Success)
            {
                throw new ArgumentException(
                    String.Format(System.Globalization.CultureInfo.CurrentCulture,
                                  "Could not derive timestamp from type name ({0}). Types implementing migrations must be post-fixed with a number.",
                                  migration.Name));
            }

            // Invariant culture keeps parsing the same on every machine. A digit run longer than
            // long can hold throws OverflowException.
            return Int64.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
