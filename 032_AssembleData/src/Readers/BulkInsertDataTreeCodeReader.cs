/*
 * Flattens a tree of DataTreeCode objects into one list and serves it as a forward-only data
 * reader with ten fixed columns. The constructor numbers each node and links it to its parent
 * while flattening, then opens an enumerator over the list. Read advances that enumerator, and the
 * indexers map each column name to a property of the current code.
 */
using Assemble.Domain.Entities;

namespace Assemble.Data.Readers;

public class BulkInsertDataTreeCodeReader : DataReaderBase
{
    /// <summary>
    /// The order of these names fixes each column's ordinal, which GetName, GetOrdinal and
    /// FieldCount all rely on.
    /// </summary>
    private readonly IList<string> _properties = new List<string>();
    private readonly IList<DataTreeCode> _dataTreeCodesFlat = new List<DataTreeCode>();
    private DataTreeCode? _currentDataTreeCode;
    /// <summary>
    /// Shared across the recursive calls, so numbering continues through the whole tree instead of
    /// restarting at each level.
    /// </summary>
    private int _dataTreeCodeId = 1;

    public BulkInsertDataTreeCodeReader(IEnumerable<DataTreeCode> dataTreeCodeTree)
    {
        _properties.Add("MyId");
        _properties.Add("DataTreeId");
        _properties.Add("Code");
        _properties.Add("Description");
        _properties.Add("Level");
        _properties.Add("ProjectId");
        _properties.Add("ParentId");
        _properties.Add("CategoryId");
        _properties.Add("IsOrphan");
        _properties.Add("ExtendedProperties");

        CreateFlatList(dataTreeCodeTree, _dataTreeCodesFlat);
        
        Enumerator = _dataTreeCodesFlat.GetEnumerator();
    }

    /// <summary>
    /// Walks the tree depth-first, giving a node its Id before its children, and overwrites Id and
    /// ParentId on the passed-in objects. Example: root A with children B and C, then root D, gives
    /// A=1, B=2 and C=3 with ParentId 1, and D=4 with ParentId null.
    /// </summary>
    private void CreateFlatList(IEnumerable<DataTreeCode> dataTreeCodeTree, IList<DataTreeCode> dataTreeCodesFlat, int? parentId = null)
    {
        foreach (var dataTreeCode in dataTreeCodeTree)
        {
            dataTreeCode.Id = _dataTreeCodeId++;
            dataTreeCode.ParentId = parentId;
            dataTreeCodesFlat.Add(dataTreeCode);
            
            if (dataTreeCode.Children != null && dataTreeCode.Children.Any())
                CreateFlatList(dataTreeCode.Children, dataTreeCodesFlat, dataTreeCode.Id);
        }
    }

    public override object this[string name]
    {
        get
        {
            // Ensure a valid record is present
            if (_currentDataTreeCode is null) return DBNull.Value;

            // Column names not listed here, including the null that GetName returns for an
            // out-of-range ordinal, yield DBNull.Value.
            return name switch
            {
                "MyId" => _currentDataTreeCode.Id,
                "DataTreeId" => _currentDataTreeCode.DataTreeId,
                "Code" => _currentDataTreeCode.Code,
                "Description" => _currentDataTreeCode.Description,
                "Level" => _currentDataTreeCode.Level,
                "ProjectId" => _currentDataTreeCode.ProjectId,
                "ParentId" => _currentDataTreeCode.ParentId,
                "CategoryId" => _currentDataTreeCode.CategoryId,
                "IsOrphan" => _currentDataTreeCode.IsOrphan,
                "ExtendedProperties" => _currentDataTreeCode.ExtendedPropertiesJson,
                _ => DBNull.Value
            };
        }
    }

    private IEnumerator<DataTreeCode>? Enumerator { get; set; }

    public override string? GetName(int i)
    {
        return i < 0 || i >= _properties.Count ? null : _properties[i];
    }

    public override int GetOrdinal(string name)
    {
        return _properties.IndexOf(name);
    }

    public override object GetValue(int i)
    {
        return this[GetName(i)];
    }

    public override int FieldCount => _properties.Count;

    public override object this[int i] => this[GetName(i)];

    public override void Dispose()
    {
        Close();
    }

    public override void Close()
    {
        // After Close the indexer returns DBNull.Value and IsClosed reports true.
        _currentDataTreeCode = null;
        Enumerator = null;
    }

    public override bool NextResult()
    {
        return false;
    }

    public override int Depth => 0;
    public override bool IsClosed => Enumerator is null;
    /// <summary>
    /// Reports the size of the whole flattened list, however many rows have been read.
    /// </summary>
    public override int RecordsAffected => _dataTreeCodesFlat.Count();

    public override bool Read()
    {
        if (!Enumerator.MoveNext()) return false;

        _currentDataTreeCode = Enumerator.Current;
        return true;
    }
}
