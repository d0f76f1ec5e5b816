/*
 * Copies a sequence of DataRow objects into a DataTable, matching values by column position. The
 * one-argument form builds a new table whose columns copy the first row's table (name, type,
 * expression, mapping) and then calls the two-argument form to fill it.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Assemble.Data;

public static class DataTableExtensions
{
    public static DataTable CopyToDataTable<T>(this IEnumerable<T> source)
        where T : DataRow
    {
        var table = new DataTable();

        if (source != null)
        {
            var enumerator = source.GetEnumerator();
            // The columns come from the first row's table, so a null or empty source returns a
            // table with no columns and no rows.
            if (enumerator.MoveNext())
            {
                foreach (var column in enumerator.Current.Table.Columns.Cast<DataColumn>())
                {
                    table.Columns.Add(new DataColumn(column.ColumnName, column.DataType, column.Expression, column.ColumnMapping));
                }

                // The source is enumerated again from the start here, so the row that was read
                // only for its schema is copied as well.
                CopyToDataTable(source, table, LoadOption.PreserveChanges);
            }
        }

        return table;
    }

    public static void CopyToDataTable<T>(this IEnumerable<T> source, DataTable table, LoadOption options)
        where T : DataRow
    {
        foreach (var row in source)
        {
            var newRow = table.NewRow();
            // Values are copied by ordinal, so the target table must have at least as many columns
            // as each source row, in the same order.
            for (int i = 0; i < row.ItemArray.Length; i++)
            {
                newRow[i] = row[i];
            }

            table.Rows.Add(newRow);
        }
    }
}
