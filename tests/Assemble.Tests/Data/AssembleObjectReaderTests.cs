/*
 * Tests read domain objects through AssembleObjectReader and the geometry reader as data readers,
 * checking column names, row values, how sparse properties are packed into one column, and how
 * quantity values are parsed. The private row-dictionary Read and ReadAsync are reached through
 * reflection, so both paths run on the same input.
 */
using System.Reflection;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.Persistence;
using AssembleObjectGeometryReader = FenleNo.Persistence.AssembleObjectGeometryReader;
using Xunit;

namespace Assemble.Tests.Data;

public class AssembleObjectReaderTests
{
    /// <summary>
    /// Builds an object with one property per pair; Item(5) has no properties at all and gives the
    /// all-null row.
    /// </summary>
    private static AssembleObject Item(long id, params (string Name, object Value)[] values)
    {
        var properties = new PropertyCollection();
        foreach (var (name, value) in values)
            properties.Add(new Property(name) { Value = value });
        return new AssembleObject { Id = id, Properties = properties };
    }

    [Fact]
    public void Rows_carry_ordinary_columns_and_the_sparse_column_set()
    {
        // Note and Memo are sparse, so neither becomes a column of its own; both go into the one
        // column-set column.
        var columns = new[]
        {
            new SqlColumnInformation { Name = "SourceId", PropertyName = "SourceId" },
            new SqlColumnInformation { Name = "Name", PropertyName = "Name" },
            new SqlColumnInformation { Name = "Note", PropertyName = "Note", IsSparse = true },
            new SqlColumnInformation { Name = "Memo", PropertyName = "Memo", IsSparse = true }
        };
        // Note holds a less-than sign to show escaping. Memo is 40 characters long against the 30
        // passed to the reader, and the test expects it to be skipped.
        var inventory = new[] { Item(4, ("Name", "Wall"), ("Note", "a<b"), ("Memo", new string('x', 40))), Item(5) };

        using var reader = new AssembleObjectReader(columns, inventory, AssembleObjectReader.SparseColumnsName, 30, true, new ModelVersion());

        // The two ordinary columns come first, followed by a single column named SparseColumnsName
        // for the sparse set.
        Assert.Equal(new[] { "SourceId", "Name", AssembleObjectReader.SparseColumnsName }, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
        Assert.True(reader.Read());
        // Id 4 comes back as a long. The sparse value is written as an XML element named after its
        // column, with the less-than sign escaped.
        Assert.Equal(new object[] { 4L, "Wall", "<Note>a&lt;b</Note>" }, new[] { reader[0], reader["Name"], reader[2] });
        Assert.True(reader.Read());
        // An object without properties yields DBNull in every column except SourceId, the sparse
        // set included.
        Assert.Equal(new object[] { 5L, DBNull.Value, DBNull.Value }, new[] { reader[0], reader[1], reader[2] });
        Assert.False(reader.Read());
        // Sparse columns that were left out are reported by name once reading is done.
        Assert.Equal(new[] { "Memo" }, reader.SparseColumnsSkipped);
    }

    [Theory]
    [InlineData("Read")]
    [InlineData("ReadAsync")]
    public async Task A_row_value_that_is_no_number_under_a_quantity_column_stays_a_plain_property(string method)
    {
        // Both columns are quantities with the same source and target unit, so only the row values
        // differ.
        var meters = new Unit { Id = 1, DimensionType = new DimensionType { Id = 1 } };
        var metadata = new Dictionary<string, PropertyMetadata>
        {
            ["Area"] = new() { PropertyName = "Area", DataType = "quantity", Unit = meters, SourceUnit = meters },
            ["Length"] = new() { PropertyName = "Length", DataType = "quantity", Unit = meters, SourceUnit = meters }
        };
        // Area holds a non-numeric marker, while Length holds a number.
        var rows = new[] { new Dictionary<string, object> { ["SourceId"] = 4L, ["Area"] = "<MultipleValues>", ["Length"] = 2.5 } };
        // The row-dictionary reader that GetTakeoffObject and GetEditInfo call.
        var read = typeof(AssembleObjectReader).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == method && m.GetParameters()[0].ParameterType == typeof(IEnumerable<IDictionary<string, object>>));
        var result = read.Invoke(null, new object[] { rows, metadata, null! });
        // ReadAsync returns a Task and Read returns the sequence directly; both are unwrapped to
        // the same list.
        var items = result is Task<IEnumerable<AssembleObject>> task ? await task : (IEnumerable<AssembleObject>)result!;

        var properties = Assert.Single(items).Properties;
        // The non-numeric value stays a plain Property holding the raw string, and the read does
        // not fail.
        Assert.Equal("<MultipleValues>", (object)Assert.IsType<Property>(properties["Area"]).Value);
        // The numeric value becomes a TakeoffQuantity holding the decimal 2.5.
        Assert.Equal(2.5m, (object)Assert.IsType<TakeoffQuantity>(properties["Length"]).Value);
    }

    [Fact]
    public void Geometry_rows_with_a_material_read_through_the_recommended_constructor()
    {
        var item = Item(4);
        item.GeometryStream = new GeometryCompressionByteStream(new byte[] { 1, 2 }, true, 2, new Extents(), 3, 3, new Material { Red = 255 });

        using var reader = new AssembleObjectGeometryReader(new[] { item });

        Assert.True(reader.Read());
        // MaterialId is expected to read as DBNull even though a material is attached to the
        // stream.
        Assert.Equal(DBNull.Value, reader["MaterialId"]);
        Assert.Equal(3, reader["VertexCount"]);
    }
}
