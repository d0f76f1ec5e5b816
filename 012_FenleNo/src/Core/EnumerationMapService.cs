/*
 * Reads enumeration mappings from the dbo.EnumerationMap table with plain ADO.NET commands over a
 * shared AssembleSqlConnection. Each mapping links a property name and category to an integer
 * value and a text value for one data source. The constructor accepts only that connection type
 * and keeps it for every query. The sync and async reads run the same parameterised query and
 * build each EnumerationMap in the same way. The Datasource enum is written to the query as its
 * name, and the stored name is parsed back into the enum when each row is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Data;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class EnumerationMapService : IEnumerationMapService
    {
        private readonly AssembleSqlConnection _connection;

        public EnumerationMapService(IDbConnection connection)
        {
            // Any other IDbConnection implementation, or null, fails here, because both reads need
            // AssembleSqlConnection.CreateCommand.
            _connection = connection as AssembleSqlConnection
                          ?? throw new ArgumentException("EnumerationMapService requires that the connection is an AssembleSqlConnection.");
        }

        public List<EnumerationMap> GetByDataSource(Datasource datasource)
        {
            var list = new List<EnumerationMap>();
            var query = "select Id, PropertyName, IntValue, TextValue, DataSource, CategoryName from dbo.EnumerationMap where DataSource = @DataSource";

            using (var command = _connection.CreateCommand(query))
            {
                // Filters by the enum member's name, for example the text of the value passed in,
                // so the stored column must hold the same name text.
                command.Parameters.AddWithValue("@DataSource", datasource.ToString());

                using (var reader = command.ExecuteReader())
                {
                    // Looks up the column ordinals once before the loop, so each row is read by
                    // index instead of by name.
                    var nameOrd = reader.GetOrdinal("PropertyName");
                    var intValueOrd = reader.GetOrdinal("IntValue");
                    var textValueOrd = reader.GetOrdinal("TextValue");
                    var dataSourceOrd = reader.GetOrdinal("DataSource");
                    var catNameOrd = reader.GetOrdinal("CategoryName");

                    while (reader.Read())
                    {
                        list.Add(new EnumerationMap
                        {
                            Id = (int) reader["Id"],
                            PropertyName = reader.GetNullableString(nameOrd),
                            IntValue = reader.GetInt32(intValueOrd),
                            TextValue = reader.GetNullableString(textValueOrd),
                            Datasource = (Datasource) Enum.Parse(typeof(Datasource), reader.GetString(dataSourceOrd)),
                            CategoryName = reader.GetNullableString(catNameOrd)
                        });
                    }
                }
            }

            return list;
        }

        public async Task<List<EnumerationMap>> GetByDataSourceAsync(Datasource datasource, CancellationToken cancellation = default)
        {
            var result = new List<EnumerationMap>();
            var query = "select Id, PropertyName, IntValue, TextValue, DataSource, CategoryName from dbo.EnumerationMap where DataSource = @DataSource";

            using (var command = _connection.CreateCommand(query))
            {
                command.Parameters.AddWithValue("@DataSource", datasource.ToString());

                // Passes the cancellation token to both the query and each row read, so a
                // cancelled call can stop between rows.
                using (var reader = await command.ExecuteReaderAsync(cancellation))
                {
                    var nameOrd = reader.GetOrdinal("PropertyName");
                    var intValueOrd = reader.GetOrdinal("IntValue");
                    var textValueOrd = reader.GetOrdinal("TextValue");
                    var dataSourceOrd = reader.GetOrdinal("DataSource");
                    var catNameOrd = reader.GetOrdinal("CategoryName");

                    while (await reader.ReadAsync(cancellation))
                    {
                        result.Add(new EnumerationMap
                        {
                            Id = (int) reader["Id"],
                            PropertyName = reader.GetNullableString(nameOrd),
                            IntValue = reader.GetInt32(intValueOrd),
                            TextValue = reader.GetNullableString(textValueOrd),
                            Datasource = (Datasource) Enum.Parse(typeof(Datasource), reader.GetString(dataSourceOrd)),
                            CategoryName = reader.GetNullableString(catNameOrd)
                        });
                    }
                }
            }

            return result;
        }

        public void RegisterEnumeration(
            Datasource datasource,
            string propertyName,
            List<string> values
        )
        {
            throw new InvalidOperationException();
        }
    }
}
