/*
 * Builds TakeoffGroup objects from a grouped takeoff result, in blocking and asynchronous forms.
 * Both hand the reader, column index 0 and the quantity metadata to DynamicPropertiesReader. For
 * each property set it passes back, they add a group named from column 0 that also carries the
 * TakeoffQuantity column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Core.Utility;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Public.Logging;
using NewRelic.Api.Agent;

namespace Assemble.Data.Readers
{
    internal class TakeoffGroupReader : IReader
    {
        internal static IEnumerable<TakeoffGroup> Read(IDataReader reader,
            Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<TakeoffGroup>();

            DynamicPropertiesReader.ReadAll(reader, 0, quantityMetadata, null,
                props =>
                {
                    // The callback reads column 0 and TakeoffQuantity straight from the reader. A
                    // null name becomes "Not Assigned", and a DBNull quantity becomes null through
                    // the as cast.
                    result.Add(new TakeoffGroup
                    {
                        AssembleName = reader.IsDBNull(0) ? "Not Assigned" : Convert.ToString(reader.GetValue(0)),
                        Properties = props,
                        TakeoffProperty = reader["TakeoffQuantity"] as string
                    });
                });

            return result;
        }

        internal static async Task<IEnumerable<TakeoffGroup>>
            ReadAsync(DbDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata,
                CancellationToken cancellationToken = default)
        {
            var result = new List<TakeoffGroup>();

            // The token is passed on to the row reading. ConfigureAwait(false) keeps the
            // continuation off the caller's synchronization context.
            await DynamicPropertiesReader.ReadAllAsync(reader, 0, quantityMetadata, null,
                props =>
                {
                    result.Add(new TakeoffGroup
                    {
                        AssembleName = reader.IsDBNull(0) ? "Not Assigned" : Convert.ToString(reader.GetValue(0)),
                        Properties = props,
                        TakeoffProperty = reader["TakeoffQuantity"] as string
                    });
                }, cancellationToken).ConfigureAwait(false);

            return result;
        }
    }
}
