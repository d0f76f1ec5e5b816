/*
 * Streams AssembleObject items into bulk-copy rows. The constructor splits the columns into
 * ordinary and sparse lists. Each Read advances the inventory enumerator and fills one object
 * array: ordinary values first, in column order, then one XML column-set string built from the
 * row's non-null sparse values. GetValue maps null to DBNull, and SparseColumnsSkipped gathers the
 * names dropped to keep the set under the size threshold.
 */
using System.Xml.Linq;
using Assemble.Domain.Entities;
using Assemble.Domain.Persistence;

namespace Assemble.Data.Readers;

/// <summary>
/// Bulk-copy reader over published objects for a model version's Data or Quantity table: one
/// field per ordinary column, and the sparse columns of a row as one XML column set
/// (&lt;Column&gt;value&lt;/Column&gt; per value). With maximizeRowSizeStorage, a sparse value that
/// would take the column set past the size threshold (characters) is left out and its column
/// reported in <see cref="SparseColumnsSkipped"/>.
/// </summary>
public partial class AssembleObjectReader : DataReaderBase
{
    public const string SparseColumnsName = "SparseColumns";

    private readonly List<SqlColumnInformation> _columns;
    private readonly List<SqlColumnInformation> _sparseColumns;
    private readonly List<string> _names;
    private readonly string _sparseColumnsName;
    private readonly int _sparseColumnSetSizeThreshold;
    private readonly bool _maximizeRowSizeStorage;
    /// <summary>
    /// Collects names of sparse columns dropped from any row; the HashSet keeps each name once
    /// across all rows.
    /// </summary>
    private readonly HashSet<string> _skipped = new();
    private IEnumerator<AssembleObject> _enumerator;
    /// <summary>
    /// Values of the current row, rebuilt on each Read; when sparse columns exist, the column set
    /// occupies the last slot.
    /// </summary>
    private object[] _current;

    public AssembleObjectReader(IEnumerable<SqlColumnInformation> columns, IEnumerable<AssembleObject> inventory, string sparseColumnsName,
        int sparseColumnSetSizeThreshold, bool maximizeRowSizeStorage, ModelVersion modelVersion, bool isQuantity = false)
    {
        // Materialized once, so both Where filters read the same list and the source is not
        // enumerated twice.
        var all = columns.ToList();
        _columns = all.Where(c => !c.IsSparse).ToList();
        _sparseColumns = all.Where(c => c.IsSparse).ToList();
        _sparseColumnsName = sparseColumnsName;
        _sparseColumnSetSizeThreshold = sparseColumnSetSizeThreshold;
        _maximizeRowSizeStorage = maximizeRowSizeStorage;
        // Field order is the ordinary columns as given, then sparseColumnsName only when at least
        // one column is sparse. With no sparse columns, FieldCount equals the ordinary column
        // count.
        _names = _columns.Select(c => c.Name).ToList();
        if (_sparseColumns.Count > 0)
            _names.Add(sparseColumnsName);
        _enumerator = inventory.GetEnumerator();
    }

    public IEnumerable<string> SparseColumnsSkipped => _skipped;

    private static object ValueOf(AssembleObject item, string propertyName)
    {
        Property property = null;
        // Null Properties or an absent property gives null. A null SourceId then falls back to the
        // object's Id, so that column is filled even when the properties lack it.
        var value = item.Properties != null && item.Properties.TryGetPropertyValue(propertyName, out property) ? (object)property.Value : null;
        return value ?? (propertyName == "SourceId" ? item.Id : null);
    }

    public override bool Read()
    {
        if (!_enumerator.MoveNext())
            return false;
        var item = _enumerator.Current;
        // A fresh array per row, so no value from the previous object survives into this one.
        _current = new object[_names.Count];
        for (var i = 0; i < _columns.Count; i++)
            _current[i] = ValueOf(item, _columns[i].PropertyName);
        if (_sparseColumns.Count > 0)
        {
            var columnSet = new System.Text.StringBuilder();
            foreach (var column in _sparseColumns)
            {
                var value = ValueOf(item, column.PropertyName);
                if (value == null)
                    continue;
                // Each value becomes one unformatted element: column Width with value 12 gives
                // <Width>12</Width>, 17 characters. XElement requires column.Name to be a valid
                // XML name and escapes markup in the value.
                var element = new XElement(column.Name, value).ToString(SaveOptions.DisableFormatting);
                // Example: threshold 100 and a set already 90 characters long; a 17-character
                // element makes 107 > 100, so it is skipped. A later, shorter element may still
                // fit, so the loop goes on. Without maximizeRowSizeStorage there is no limit.
                if (_maximizeRowSizeStorage && columnSet.Length + element.Length > _sparseColumnSetSizeThreshold)
                {
                    _skipped.Add(column.Name);
                    continue;
                }
                columnSet.Append(element);
            }
            // A row with no sparse values stores null, which GetValue turns into DBNull rather
            // than an empty string.
            _current[_names.Count - 1] = columnSet.Length > 0 ? columnSet.ToString() : null;
        }
        return true;
    }

    public override object GetValue(int i) => _current[i] ?? DBNull.Value;
    public override object this[int i] => GetValue(i);
    public override object this[string name] => GetValue(GetOrdinal(name));
    public override string GetName(int i) => _names[i];
    /// <summary>
    /// Case-sensitive, unlike ColumnOrdinal in DataExtensions; an unknown name gives -1, and the
    /// string indexer then fails on that index.
    /// </summary>
    public override int GetOrdinal(string name) => _names.IndexOf(name);
    public override int FieldCount => _names.Count;
    public override void Dispose() => Close();
    /// <summary>
    /// Clearing the enumerator is what makes IsClosed report true; Dispose goes through the same
    /// path.
    /// </summary>
    public override void Close() => _enumerator = null;
    public override bool NextResult() => false;
    public override int Depth => 0;
    public override bool IsClosed => _enumerator == null;
    public override int RecordsAffected => -1;
}
