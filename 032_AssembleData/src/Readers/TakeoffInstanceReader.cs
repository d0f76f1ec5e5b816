/*
 * Turns takeoff rows from a data reader into TakeoffInstance objects, with a synchronous and an
 * asynchronous path that map each row the same way. DynamicPropertiesReader walks the rows and
 * calls back once per row with the quantity properties already collected. The callback then reads
 * the fixed columns from the same reader's current row. The overloads that take a ModelVersion
 * pass straight through to the two- and three-argument versions.
 */
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using NewRelic.Api.Agent;
using System.Data;
using System.Data.Common;
using Constants = Assemble.Domain.Constants;

namespace Assemble.Data.Readers
{
    public class TakeoffInstanceReader
    {
        public static IEnumerable<TakeoffInstance> Read(
            IDataReader reader,
            Dictionary<string, PropertyMetadata> quantityMetadata,
            ModelVersion modelVersion)
        {
            // Forwards to the overload without a model version, so both calls give the same
            // result.
            return Read(reader, quantityMetadata);
        }

        public static async Task<IEnumerable<TakeoffInstance>> ReadAsync(
            DbDataReader reader,
            Dictionary<string, PropertyMetadata> quantityMetadata,
            ModelVersion modelVersion,
            CancellationToken cancellationToken = default)
        {
            var instances = await ReadAsync(reader, quantityMetadata, cancellationToken).ConfigureAwait(false);
            return instances;
        }

        [Trace]
        public static IEnumerable<TakeoffInstance> Read(
            IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<TakeoffInstance>();

            // The callback runs while the reader is on the row it was given, so the direct reader
            // lookups inside it read that same row.
            DynamicPropertiesReader.ReadAll(reader, 0, quantityMetadata, null,
                props =>
                {
                    // The Assemble id column wins when the result set has one; otherwise the id
                    // comes from SourceId, so at least one of the two must be present.
                    var id = reader.ContainsColumn(Constants.AssembleIdPropertyName)
                        ? reader.GetInt64(reader.GetOrdinal(Constants.AssembleIdPropertyName))
                        : reader.GetInt64(reader.GetOrdinal("SourceId"));
                    var takeoffProperty = reader["TakeoffQuantity"] as string;
                    var source = reader["ModelVersionDataSource"] as string;
                    // If the text is null or no name matches, TryParse returns false and
                    // datasource keeps the enum's default value.
                    Enum.TryParse(source, out Datasource datasource);
                    var instance = new TakeoffInstance
                    {
                        Id = id,
                        Properties = props,
                        TakeoffProperty = takeoffProperty,
                        Datasource = datasource
                    };

                    if (reader.ContainsColumn("Handle"))
                    {
                        instance.SourceSpecificDisplayId = reader["Handle"] as string;
                    }

                    // Handle is skipped when the column is absent, null (`as string` gives null
                    // for DBNull) or only whitespace; SourceId's text is shown instead, for
                    // example "42".
                    if (string.IsNullOrWhiteSpace(instance.SourceSpecificDisplayId))
                    {
                        instance.SourceSpecificDisplayId = reader["SourceId"].ToString();
                    }

                    result.Add(instance);
                });

            return result;
        }

        [Trace]
        public static async Task<IEnumerable<TakeoffInstance>> ReadAsync(
            DbDataReader reader,
            Dictionary<string, PropertyMetadata> quantityMetadata,
            CancellationToken cancellationToken)
        {
            var result = new List<TakeoffInstance>();

            // Builds each instance with the same per-row mapping as the synchronous Read, and
            // passes the cancellation token to the row loop.
            await DynamicPropertiesReader.ReadAllAsync(reader,
                0,
                quantityMetadata,
                null,
                props =>
                {
                    var id = reader.ContainsColumn(Constants.AssembleIdPropertyName)
                        ? reader.GetInt64(reader.GetOrdinal(Constants.AssembleIdPropertyName))
                        : reader.GetInt64(reader.GetOrdinal("SourceId"));

                    var takeoffProperty = reader["TakeoffQuantity"] as string;

                    var source = reader["ModelVersionDataSource"] as string;
                    Enum.TryParse(source, out Datasource datasource);

                    var instance = new TakeoffInstance
                    {
                        Id = id,
                        Properties = props,
                        TakeoffProperty = takeoffProperty,
                        Datasource = datasource
                    };

                    if (reader.ContainsColumn("Handle"))
                    {
                        instance.SourceSpecificDisplayId = reader["Handle"] as string;
                    }

                    if (string.IsNullOrWhiteSpace(instance.SourceSpecificDisplayId))
                    {
                        instance.SourceSpecificDisplayId = reader["SourceId"].ToString();
                    }

                    result.Add(instance);
                }, cancellationToken).ConfigureAwait(false);

            return result;
        }
    }
}
