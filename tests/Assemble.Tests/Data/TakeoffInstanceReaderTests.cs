/*
 * Checks that TakeoffInstanceReader turns one DataTable row into a single TakeoffInstance with
 * correct quantity values while the current culture is German, and that a DBNull type-scope column
 * reads as false. The test builds quantity metadata keyed by column name and a table pairing each
 * value column with a "_TypeScope" column. It then swaps the culture only around the read and
 * restores it in a finally block.
 */
using System.Data;
using System.Globalization;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Xunit;

namespace Assemble.Tests.Data;

public class TakeoffInstanceReaderTests
{
    [Fact]
    public void Quantities_convert_under_any_culture_and_a_null_type_scope_flag_reads_as_false()
    {
        var meters = new Unit { Id = 1, DimensionType = new DimensionType { Id = 1 } };
        // Unit and SourceUnit are the same object for both quantities, and the test expects the
        // stored 1.5 to come back unchanged as 1.5m.
        var metadata = new Dictionary<string, PropertyMetadata>
        {
            ["Area"] = new() { PropertyName = "Area", DataType = "quantity", Unit = meters, SourceUnit = meters },
            ["Length"] = new() { PropertyName = "Length", DataType = "quantity", Unit = meters, SourceUnit = meters }
        };
        var table = new DataTable();
        table.Columns.Add("SourceId", typeof(long));
        table.Columns.Add("TakeoffQuantity", typeof(string));
        table.Columns.Add("ModelVersionDataSource", typeof(string));
        table.Columns.Add("Area", typeof(double));
        table.Columns.Add("Area_TypeScope", typeof(int));
        table.Columns.Add("Length", typeof(double));
        table.Columns.Add("Length_TypeScope", typeof(int));
        // Area_TypeScope is 1, so Area should be a type property; Length_TypeScope is DBNull,
        // which the test expects to read as false rather than fail.
        table.Rows.Add(4L, "Area", "Revit", 1.5, 1, 2.25, DBNull.Value);

        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as the decimal separator, so any conversion that formats or parses
        // through the current culture would misread 1.5 here.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        List<TakeoffInstance> instances;
        try
        {
            // ToList forces the whole read inside the try, so every row is converted under de-DE
            // before the finally block restores the culture.
            instances = TakeoffInstanceReader.Read(table.CreateDataReader(), metadata).ToList();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        var properties = Assert.Single(instances).Properties;
        var area = Assert.IsType<TakeoffQuantity>(properties["Area"]);
        Assert.Equal(1.5m, area.Value);
        Assert.True(area.IsTypeProperty);
        var length = Assert.IsType<TakeoffQuantity>(properties["Length"]);
        Assert.False(length.IsTypeProperty);
    }
}
