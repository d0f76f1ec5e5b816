/*
 * Turns each row of a takeoff query into one TakeoffDetail for every non-null column that has
 * quantity metadata. It then sets IsTypeProperty on details whose name matches a true "_TypeScope"
 * column. Those flags are gathered across all rows and applied only after the reader is exhausted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Assemble.Common.Data.Core;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;

namespace Assemble.Data.Readers
{
    internal class TakeoffDetailReader
    {
        internal static IEnumerable<TakeoffDetail> Read(IDataReader reader,
            Dictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<TakeoffDetail>();
            // Keyed by column name minus the "_TypeScope" suffix and shared by every row, so a
            // flag seen in any row applies to matching details from all rows.
            var typeScopeMap = new Dictionary<string, bool>();

            while (reader.Read())
            {
                // Names this row's active quantity column; a null becomes an empty string, which
                // no column name matches.
                var activeQuantity = reader.IsDBNull(reader.GetOrdinal("TakeoffQuantity"))
                    ? string.Empty
                    : (string)reader["TakeoffQuantity"];

                // The result's last column is not visited by this loop.
                for (var i = 0; i < reader.FieldCount - 1; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        continue;
                    }

                    var colName = reader.GetName(i);

                    PropertyMetadata metaData;
                    if (colName.EndsWith("_TypeScope"))
                    {
                        // For example "Area_TypeScope" gives "Area".
                        var takeoffName = colName.Replace("_TypeScope", "");

                        // Only true values are stored, so a later false never clears an earlier
                        // flag.
                        if (Convert.ToBoolean(reader.GetValue(i)))
                        {
                            typeScopeMap[takeoffName] = true;
                        }
                    }
                    else if (quantityMetadata.TryGetValue(colName, out metaData))
                    {
                        // One row can add several details; the format falls back to two decimal
                        // places.
                        var td = new TakeoffDetail
                        {
                            DisplayName = metaData.Display,
                            Format = metaData.Format ?? "{0:F2}",
                            IsActiveTakeoffQuantity = colName == activeQuantity
                        };
                        td.SetTakeoffQuantity(new TakeoffQuantity(colName, metaData.SourceUnit, metaData.Unit,
                            Convert.ToDecimal(reader.GetValue(i))));
                        result.Add(td);
                    }
                }
            }

            // IsTypeProperty indicates the column was typescoped when the data contract request was sent.

            foreach (var td in result)
            {
                bool isType;
                // Details without an entry keep their existing IsTypeProperty.
                if (typeScopeMap.TryGetValue(td.TakeoffQuantityProperty.Name, out isType))
                {
                    td.TakeoffQuantityProperty.IsTypeProperty = isType;
                }
            }

            return result;
        }
    }
}
