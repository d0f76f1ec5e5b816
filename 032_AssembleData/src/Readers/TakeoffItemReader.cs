/*
 * Maps takeoff rows into TakeoffItem objects, using column 0 as the source id and
 * DynamicPropertiesReader for the quantity properties.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using System.Data;

namespace Assemble.Data.Readers
{
    internal class TakeoffItemReader : IReader
    {
        internal static IEnumerable<TakeoffItem> Read(
            IDataReader reader,
            Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<TakeoffItem>();
            DynamicPropertiesReader.ReadAll(reader, 1, quantityMetadata, null,
                props =>
                {
                    var sourceId = reader.GetInt64(0);
                    // A negative source id gives an item with no id; for example -1 becomes null,
                    // while 0 and up are kept.
                    long? id = sourceId >= 0 ? sourceId : null;

                    var takeoffProperty = reader["TakeoffQuantity"] as string;

                    var instance = new TakeoffItem
                    {
                        Id = id,
                        Properties = props,
                        TakeoffProperty = takeoffProperty
                    };

                    // Unlike TakeoffInstanceReader, there is no SourceId fallback here, so the
                    // display id stays unset when Handle is absent.
                    if (reader.ContainsColumn("Handle"))
                    {
                        instance.SourceSpecificDisplayId = reader["Handle"] as string;
                    }

                    result.Add(instance);
                });

            return result;
        }
    }
}
