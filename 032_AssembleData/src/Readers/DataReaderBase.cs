/*
 * Implements IDataReader for bulk copy, with derived classes supplying the names, the values and
 * the row movement through the abstract members. IsDBNull, GetValues, every typed getter and the
 * byte and char chunk reads go through GetValue(i), so a derived reader only has to return one
 * object per column. Field types default to object, and no schema table is given unless a subclass
 * overrides these members.
 */
using System.Data;

namespace Assemble.Data.Readers;

/// <summary>
/// Forward-only, single result set data reader over in-memory rows, for bulk copy. Derived readers
/// supply the names, the values and the cursor; the typed getters read through GetValue.
/// </summary>
public abstract class DataReaderBase : IDataReader
{
    public abstract object this[string name] { get; }
    public abstract object this[int i] { get; }
    public abstract string GetName(int i);
    public abstract int GetOrdinal(string name);
    public abstract object GetValue(int i);
    public abstract int FieldCount { get; }
    public abstract void Dispose();
    public abstract void Close();
    public abstract bool NextResult();
    public abstract int Depth { get; }
    public abstract bool IsClosed { get; }
    public abstract int RecordsAffected { get; }
    public abstract bool Read();

    /// <summary>
    /// A plain null from GetValue counts as database null, as DBNull does, so readers that pass
    /// nulls through still report them as missing.
    /// </summary>
    public virtual bool IsDBNull(int i) => GetValue(i) is null or DBNull;
    public virtual Type GetFieldType(int i) => typeof(object);
    public virtual string GetDataTypeName(int i) => GetFieldType(i).Name;
    public virtual DataTable GetSchemaTable() => null;

    public virtual int GetValues(object[] values)
    {
        // Fills as many slots as both the array and the row allow. For example, a 3-slot array on
        // a 5-column row gets columns 0 to 2, and the method returns 3.
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
            values[i] = GetValue(i);
        return count;
    }

    /// <summary>
    /// These getters accept any value that Convert can turn into the requested type, whereas
    /// GetGuid below needs an actual boxed Guid in the column.
    /// </summary>
    public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
    public byte GetByte(int i) => Convert.ToByte(GetValue(i));
    public char GetChar(int i) => Convert.ToChar(GetValue(i));
    public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i));
    public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));
    public double GetDouble(int i) => Convert.ToDouble(GetValue(i));
    public float GetFloat(int i) => Convert.ToSingle(GetValue(i));
    public Guid GetGuid(int i) => (Guid)GetValue(i);
    public short GetInt16(int i) => Convert.ToInt16(GetValue(i));
    public int GetInt32(int i) => Convert.ToInt32(GetValue(i));
    public long GetInt64(int i) => Convert.ToInt64(GetValue(i));
    public string GetString(int i) => Convert.ToString(GetValue(i));
    public IDataReader GetData(int i) => throw new NotSupportedException();

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) =>
        Copy((byte[])GetValue(i), fieldOffset, buffer, bufferoffset, length);

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) =>
        Copy(GetString(i).ToCharArray(), fieldoffset, buffer, bufferoffset, length);

    /// <summary>
    /// Shared chunk read for GetBytes and GetChars, which follows the IDataReader convention that a
    /// null buffer asks only for the total length.
    /// </summary>
    private static long Copy<T>(T[] source, long offset, T[] buffer, int bufferOffset, int length)
    {
        if (buffer == null)
            return source.Length;
        // Copies at most length items, clamped to what remains after offset. For example, a
        // 10-item source read at offset 8 with length 5 copies 2, and at offset 10 it copies 0.
        var count = (int)Math.Max(0, Math.Min(length, source.Length - offset));
        Array.Copy(source, offset, buffer, bufferOffset, count);
        return count;
    }
}
