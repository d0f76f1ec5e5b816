/*
 * Turns comparison query results into typed objects. The item, group and instance readers pass the
 * reader to DynamicPropertiesReader.ReadAll from column 0 with the quantity metadata. Each builds
 * one object from every property collection handed to its callback, reading identity columns from
 * the reader's current row at that moment. The detail reader walks the columns itself and merges
 * Primary_ and Secondary_ quantity columns into one detail per quantity name.
 */
using System.Data;
using System.Data.Common;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using PropertyCollection = Assemble.Domain.Entities.PropertyCollection;

namespace Assemble.Data.Readers
{
    /// <summary>
    /// Comparison rows carry PrimaryId and SecondaryId (null on the side an element is missing from);
    /// their quantities come as "Primary_" and "Secondary_" prefixed columns.
    /// </summary>
    internal static class ComparisonIds
    {
        /// <summary>
        /// Returns null when the column is absent or holds DBNull, so the side an element is
        /// missing from gets a plain null id.
        /// </summary>
        internal static object Get(IDataReader reader, string column) =>
            reader.ContainsColumn(column) && reader[column] is not DBNull ? reader[column] : null;
    }

    internal class ComparisonTakeoffItemReader : IReader
    {
        internal static IEnumerable<ComparisonTakeoffItem> Read(IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<ComparisonTakeoffItem>();
            // The lambda reads the ids from reader at call time, so they match props only while
            // the reader is still on the row those props came from.
            DynamicPropertiesReader.ReadAll(reader, 0, quantityMetadata, null,
                props => result.Add(new ComparisonTakeoffItem(ComparisonIds.Get(reader, "PrimaryId"), ComparisonIds.Get(reader, "SecondaryId"), props)));
            return result;
        }
    }

    internal class ComparisonTakeoffGroupReader : IReader
    {
        internal static IEnumerable<ComparisonTakeoffGroup> Read(IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<ComparisonTakeoffGroup>();
            DynamicPropertiesReader.ReadAll(reader, 0, quantityMetadata, null,
                props => result.Add(new ComparisonTakeoffGroup(reader.IsDBNull(0) ? "Not Assigned" : Convert.ToString(reader.GetValue(0)), props)));
            return result;
        }
    }

    internal class ComparisonTakeoffInstanceReader : IReader
    {
        internal static IEnumerable<ComparisonTakeoffInstance> Read(IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata, ModelVersion primaryModelVersion)
        {
            var result = new List<ComparisonTakeoffInstance>();
            DynamicPropertiesReader.ReadAll(reader, 0, quantityMetadata, null, props => result.Add(Create(reader, props, primaryModelVersion)));
            return result;
        }

        internal static async Task<IEnumerable<ComparisonTakeoffInstance>> ReadAsync(DbDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata, ModelVersion primaryModelVersion)
        {
            var result = new List<ComparisonTakeoffInstance>();
            await DynamicPropertiesReader.ReadAllAsync(reader, 0, quantityMetadata, null, props => result.Add(Create(reader, props, primaryModelVersion))).ConfigureAwait(false);
            return result;
        }

        private static ComparisonTakeoffInstance Create(IDataReader reader, PropertyCollection props, ModelVersion primaryModelVersion)
        {
            // The primary version's ModelDatasource is used for every instance, whichever side the
            // element came from.
            var instance = new ComparisonTakeoffInstance(ComparisonIds.Get(reader, "PrimaryId"), ComparisonIds.Get(reader, "SecondaryId"), props, primaryModelVersion.ModelDatasource);
            // Display id preference is Handle when present and a string, else SourceId as text.
            // Example: an empty Handle with SourceId 42 gives "42". A DBNull SourceId gives an
            // empty string.
            if (reader.ContainsColumn("Handle"))
                instance.SourceSpecificDisplayId = reader["Handle"] as string;
            if (string.IsNullOrWhiteSpace(instance.SourceSpecificDisplayId) && reader.ContainsColumn("SourceId"))
                instance.SourceSpecificDisplayId = reader["SourceId"].ToString();
            return instance;
        }
    }

    /// <summary>
    /// One detail per quantity, pairing its "Primary_" and "Secondary_" columns.
    /// </summary>
    internal class ComparisonTakeoffDetailReader : IReader
    {
        internal static IEnumerable<ComparisonTakeoffDetail> Read(IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new Dictionary<string, ComparisonTakeoffDetail>();
            while (reader.Read())
            {
                // Active quantity name for this row, or empty when the column is absent or NULL;
                // the cast requires a string value.
                var activeQuantity = reader.ContainsColumn("TakeoffQuantity") && !reader.IsDBNull(reader.GetOrdinal("TakeoffQuantity"))
                    ? (string)reader["TakeoffQuantity"]
                    : string.Empty;
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var colName = reader.GetName(i);
                    var isSecondary = colName.StartsWith("Secondary_");
                    // Skips columns without a Primary_ or Secondary_ prefix, and prefixed columns
                    // whose full prefixed name is not a key of quantityMetadata.
                    if (!isSecondary && !colName.StartsWith("Primary_") || !quantityMetadata.TryGetValue(colName, out var metaData))
                        continue;
                    // Strips everything up to the first underscore, so Primary_Area and
                    // Secondary_Area both map to Area.
                    var name = colName.Substring(colName.IndexOf('_') + 1);
                    decimal? value = reader.IsDBNull(i) ? null : Convert.ToDecimal(reader.GetValue(i));
                    // Details are keyed by stripped name across all rows, so when several rows are
                    // read, each later row replaces the quantities set by earlier ones.
                    if (!result.TryGetValue(name, out var detail))
                    {
                        // Display name and format come from whichever prefixed column is met
                        // first, with Format defaulting to "{0:F2}". IsActiveTakeoffQuantity uses
                        // the active quantity of the row that creates the detail.
                        detail = new ComparisonTakeoffDetail
                        {
                            DisplayName = metaData.Display,
                            Format = metaData.Format ?? "{0:F2}",
                            IsActiveTakeoffQuantity = name == activeQuantity
                        };
                        // Seeds the primary slot with a null value, so a detail seen only through
                        // a Secondary_ column still has a primary quantity.
                        detail.SetTakeoffQuantity(new TakeoffQuantity(name, metaData.SourceUnit, metaData.Unit, null));
                        result[name] = detail;
                    }
                    var quantity = new TakeoffQuantity(name, metaData.SourceUnit, metaData.Unit, value);
                    // Secondary_ columns set SecondaryTakeoffQuantity; Primary_ columns replace
                    // the seeded primary quantity.
                    if (isSecondary)
                        detail.SecondaryTakeoffQuantity = quantity;
                    else
                        detail.SetTakeoffQuantity(quantity);
                }
            }
            // Order follows Dictionary enumeration, which the collection does not guarantee.
            return result.Values.ToList();
        }
    }
}
