/*
 * Reads the colour rows of one model version from a table whose schema name is built from the
 * version id, and turns each row into a Material. The Obsolete attribute makes the compiler warn
 * every caller. Read failures are logged and wrapped in a new exception whose message names the
 * model version.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Visualization;
using Assemble.Public.Logging;
using Assemble.Data.Interfaces;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    [Obsolete]
    public class MaterialRepository : IMaterialRepository
    {
        private readonly AssembleSqlConnection _connection;
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Creates a new instance that uses the provided connection for all operations.
        /// </summary>
        /// <param name="connection"></param>
        public MaterialRepository(AssembleSqlConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        ///     Returns a list of all materials defined for the given model version.
        /// </summary>
        /// <param name="modelVersion"></param>
        /// <returns></returns>
        public IList<Material> FindAllByModelVersion(ModelVersion modelVersion)
        {
            // A non-blank SchemaName is required, yet the query builds the schema from Id, so
            // version 12 reads ModelVersion12.Material.
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                throw new Exception("Model version does not exist or doesn not have an associated database schema.");
            }

            var materials = new List<Material>();
            using (var get = _connection.CreateCommand(string.Format("SELECT * FROM ModelVersion{0}.Material", modelVersion.Id)))
            {
                try
                {
                    using (SqlDataReader reader = get.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            materials.Add(HydrateMaterial(reader));
                        }
                    }
                }
                catch (Exception ex)
                {
                    var msg = string.Format("Caught exception retrieving materials for model version {0}", modelVersion.Id);
                    Logger.LogError(ex, msg);
                    // The original exception is kept as the inner exception beneath a message that
                    // names the model version.
                    throw new Exception(msg, ex);
                }
            }
            return materials;
        }


        /// <summary>
        /// Id and Transparency go through Convert, so any convertible numeric column type works.
        /// The colour columns are unboxed straight to byte, so they must come back as byte values,
        /// and any other type throws InvalidCastException.
        /// </summary>
        private static Material HydrateMaterial(IDataReader reader)
        {
            var record = new Material();

            record.Id = Convert.ToInt32(reader["Id"]);
            record.Alpha = Convert.ToInt32(reader["Transparency"]);
            record.Red = (byte)reader["Red"];
            record.Green = (byte)reader["Green"];
            record.Blue = (byte)reader["Blue"];

            return record;
        }
    }
}
