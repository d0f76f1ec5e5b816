using System.Data;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;

namespace Assemble.Data.Readers;

/// <summary>
/// A reader for available takeoff quantity metadata which reads from a data reader or an enumerable of dictionaries.
/// </summary>
internal class AvailableTakeoffQuantityMetadataReader : IReader
{
    /// <summary>
    /// Reads AvailableTakeoffQuantityMetadata from the provided <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">The data reader to read from.</param>
    /// <param name="quantityMetadata">The metadata of all quantities contained in the source object collection.</param>
    /// <returns>A collection of available takeoff quantity metadata for the provided <paramref name="reader"/>.</returns>
    internal static IEnumerable<AvailableTakeoffQuantity> Read(IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata)
    {
        var results = new List<AvailableTakeoffQuantity>();
        // One total per quantity name; a later row with the same name replaces the earlier value
        // instead of adding to it.
        var totalCostDictionary = new Dictionary<string, decimal>();
        
        while (reader.Read())
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Null columns are skipped for both costs and quantities, so they never remove a
                // quantity here.
                if (reader.IsDBNull(i)) continue;
                
                var columnName = reader.GetName(i);
                
                if (columnName.EndsWith("_TotalCost"))
                {
                    // The prefix before the first underscore is the key, so a name like
                    // "A_B_TotalCost" is stored under "A".
                    var quantityMetadataProperty = columnName.Split('_')[0];
                    // The total cost column is still checked below as a quantity column, but it
                    // only counts if its full name is in the metadata.
                    totalCostDictionary[quantityMetadataProperty] = Convert.ToDecimal(reader[i]);
                }
                
                if (!quantityMetadata.ContainsKey(columnName)) continue;
                
                var metadata = quantityMetadata[columnName];
                // Quantities without a unit are left out of the results, even if their cost was
                // recorded.
                if (metadata.Unit == null)
                    continue;

                // Each row adds its own entry, so a quantity that appears in three rows gives
                // three results, each with its own Units.
                results.Add(new AvailableTakeoffQuantity
                {
                    Metadata = metadata,
                    Units = Convert.ToDecimal(reader[i])
                });
            }
        }
        
        //Set all cost metadata from totalCostDictionary
        foreach (var availableTakeoffQuantity in results)
            if (totalCostDictionary.TryGetValue(availableTakeoffQuantity.Metadata.PropertyName, out var value))
                availableTakeoffQuantity.TotalCost = value;
        
        // An entry whose PropertyName has no matching total keeps its default TotalCost.
        return results;
    }

    /// <summary>
    /// Reads AvailableTakeoffQuantityMetadata from the provided enumerable collection of dictionaries.
    /// </summary>
    /// <param name="rows">The collection of dictionaries to read from.</param>
    /// <param name="quantityMetadata">The metadata of all quantities contained in the source object collection.</param>
    /// <returns>A collection of available takeoff quantity metadata for the provided <paramref name="rows"/>.</returns>
    internal static IEnumerable<AvailableTakeoffQuantity> Read(IEnumerable<IDictionary<string, object>> rows, Dictionary<string, PropertyMetadata> quantityMetadata)
    {
        var takeoffQuantityDictionary = new Dictionary<string, AvailableTakeoffQuantity>();
        var eliminatedTakeoffQuantities = new HashSet<string>();
        // Unlike the data reader overload, costs here are summed across rows: 10 and 15 give 25.
        var totalCostDictionary = new Dictionary<string, decimal>();

        foreach (var row in rows)
        {
            foreach (var column in row)
            {
                var columnName = column.Key;
                
                // UnitCost is never summed. Null, DBNull and UnitCost columns all go to the else
                // branch, which marks them as eliminated.
                if (column.Value != null && column.Value != DBNull.Value && columnName != "UnitCost")
                {
                    if (columnName.EndsWith("_TotalCost"))
                    {
                        // Every "_TotalCost" is removed, so "A_B_TotalCost" gives the key "A_B",
                        // unlike the split in the other overload.
                        var quantityMetadataProperty = columnName.Replace("_TotalCost", "");
                        if (totalCostDictionary.ContainsKey(quantityMetadataProperty))
                            totalCostDictionary[quantityMetadataProperty] += Convert.ToDecimal(column.Value);
                        else
                            totalCostDictionary[quantityMetadataProperty] = Convert.ToDecimal(column.Value);
                    }

                    //Only add quantities that meet the criteria
                    //1) Must exist in the metadata
                    
                    //Check here for gathering all quantities - this will include quantities with and without takeoff records
                    if (!quantityMetadata.ContainsKey(columnName)) continue;
                    
                    //Do we have this metadata property mapped?
                    //We won't have this if we're only getting quantites with takeoffs for example
                    var metadata = quantityMetadata[columnName];
                    if (metadata.Unit == null)
                        continue;

                    // Units are added up per column across all rows, giving one result per
                    // quantity, e.g. 2.5 + 4 = 6.5.
                    if (takeoffQuantityDictionary.ContainsKey(columnName))
                    {
                        var takeoffQuantity = takeoffQuantityDictionary[columnName];
                        takeoffQuantity.Units += Convert.ToDecimal(column.Value);
                    }
                    else
                    {
                        takeoffQuantityDictionary[columnName] = new AvailableTakeoffQuantity
                        {
                            Metadata = metadata,
                            Units = Convert.ToDecimal(column.Value)
                        };
                    }
                }
                else
                {
                    // A single null in any row removes that quantity from the final output, even
                    // if other rows had values.
                    eliminatedTakeoffQuantities.Add(columnName);
                }
            }
        }

        //Set all cost metadata from totalCostDictionary
        foreach (var availableTakeoffQuantity in takeoffQuantityDictionary.Values)
            if (totalCostDictionary.TryGetValue(availableTakeoffQuantity.Metadata.PropertyName, out var value))
                availableTakeoffQuantity.TotalCost = value;

        // The elimination check uses PropertyName, which is assumed to match the column key used
        // for the dictionary.
        return takeoffQuantityDictionary.Values
            .Where(takeoffQuantity => !eliminatedTakeoffQuantities.Contains(takeoffQuantity.Metadata.PropertyName))
            .ToList();
    }
}
