/*
 * Exposes a sequence of objects as rows of a bulk-copy reader. The constructor snapshots the items
 * and picks the columns once, Read steps the enumerator, and each column read fetches a property
 * of the current item through reflection. Null property values come out as DBNull, and Close drops
 * the enumerator, which is what IsClosed reports.
 */
using System.Data;
using System.Reflection;

namespace Assemble.Data;

/// <summary>
/// Data reader over a sequence of objects for bulk copy: one column per public readable property of
/// a simple type, named after the property, in declaration order.
/// </summary>
public class ObjectReader<T> : Readers.DataReaderBase where T : class
{
    /// <summary>
    /// The index into this array is the column ordinal, in the order GetProperties returned the
    /// properties.
    /// </summary>
    private readonly PropertyInfo[] _properties;
    private IEnumerator<T> _enumerator;
    private readonly int _count;

    public ObjectReader(IEnumerable<T> items)
    {
        // Copying into a list fixes the row count for RecordsAffected and enumerates the source
        // only once.
        var list = items.ToList();
        _count = list.Count;
        _enumerator = list.GetEnumerator();
        _properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .ToArray();
    }

    public IEnumerable<string> Properties => _properties.Select(p => p.Name);

    /// <summary>
    /// Nullable wrappers are unwrapped first, so int? and Guid? qualify like int and Guid. Other
    /// class types, such as nested objects or lists, are left out.
    /// </summary>
    private static bool IsSimple(System.Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
               || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(byte[]);
    }

    public override object this[string name] => GetValue(GetOrdinal(name));
    public override object this[int i] => GetValue(i);
    public override string GetName(int i) => _properties[i].Name;
    /// <summary>
    /// Uses an exact, case-sensitive match, and an unknown name gives -1.
    /// </summary>
    public override int GetOrdinal(string name) => Array.FindIndex(_properties, p => p.Name == name);
    /// <summary>
    /// Reads from the item that the last Read moved to, so Read must have returned true before any
    /// value is read.
    /// </summary>
    public override object GetValue(int i) => _properties[i].GetValue(_enumerator.Current) ?? DBNull.Value;
    public override System.Type GetFieldType(int i) => Nullable.GetUnderlyingType(_properties[i].PropertyType) ?? _properties[i].PropertyType;
    public override int FieldCount => _properties.Length;
    public override void Dispose() => Close();
    public override void Close() => _enumerator = null;
    public override bool NextResult() => false;
    public override int Depth => 0;
    public override bool IsClosed => _enumerator == null;
    public override int RecordsAffected => _count;
    public override bool Read() => _enumerator.MoveNext();
}
