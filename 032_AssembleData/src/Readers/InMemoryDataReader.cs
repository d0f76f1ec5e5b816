/*
 * Buffers every row of a DbDataReader in memory and replays the rows through IDataReader.
 * CreateAsync reads the source to the end, copying each row's values into an object array that is
 * appended to a linked list, then takes the column schema and passes both to the constructor. Read
 * consumes the list from its head, so Current is always the list's first node while a row is
 * active. The value getters, GetValues and the indexers all read from Current, and many typed
 * getters throw NotSupportedException.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Readers
{
    public class InMemoryDataReader : IDataReader
    {
        public static async Task<InMemoryDataReader> CreateAsync(DbDataReader reader, ILogger logger, CancellationToken cancellation = default)
        {
            var rows = new LinkedList<object[]>();
            while (await reader.ReadAsync(cancellation))
            {
                var columnData = new object[reader.FieldCount];
                reader.GetValues(columnData);
                rows.AddLast(columnData);
            }

            // The schema is requested only after every row has been read from the source.
            var columns = (await ((DbDataReader)reader).GetColumnSchemaAsync(cancellation)).ToArray();

            logger.LogInformation("Creating InMemoryDataReader with {numRows} rows and {numColumns} columns", rows.Count, columns.Length);

            return new InMemoryDataReader(rows, columns);
        }

        private readonly LinkedList<object[]> _data;
        private readonly DbColumn[] _columnDefinitions;

        public InMemoryDataReader(LinkedList<object[]> data, DbColumn[] columns)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            _columnDefinitions = columns ?? throw new ArgumentNullException(nameof(columns));
        }

        public void Dispose()
        {
            // Clearing the buffer means any later Read returns false.
            _data.Clear();
            Current = null;
            IsClosed = true;

        }

        public object[] Current { get; private set; }

        /// <summary>
        /// These getters convert the stored value with Convert rather than casting it, so a stored
        /// long can still be read by GetInt32.
        /// </summary>
        public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
        public byte GetByte(int i) => throw new NotSupportedException();
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public char GetChar(int i) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();
        /// <summary>
        /// Returns the runtime type name of the current value: "DBNull" for a database null, and
        /// null for a null reference.
        /// </summary>
        public string GetDataTypeName(int i) => GetValue(i)?.GetType().Name;
        public DateTime GetDateTime(int i) => throw new NotSupportedException();
        public decimal GetDecimal(int i) => throw new NotSupportedException();
        public double GetDouble(int i) => throw new NotSupportedException();
        public Type GetFieldType(int i) => throw new NotSupportedException();
        public float GetFloat(int i) => throw new NotSupportedException();
        public Guid GetGuid(int i) => throw new NotSupportedException();
        public short GetInt16(int i) => throw new NotSupportedException();
        public int GetInt32(int i) => Convert.ToInt32(GetValue(i));
        public long GetInt64(int i) => throw new NotSupportedException();
        public string GetName(int i) => _columnDefinitions[i].ColumnName;
        /// <summary>
        /// An exact match takes priority over a case-insensitive one: with columns "Id" and "id",
        /// the name "id" returns 1 in the first pass and "ID" returns 0 in the second. If neither
        /// pass finds the name, it throws.
        /// </summary>
        public int GetOrdinal(string name)
        {
            for (int i = 0; i < _columnDefinitions.Length; i++)
            {
                if (_columnDefinitions[i].ColumnName.Equals(name, StringComparison.InvariantCulture))
                    return i;
            }
            for (int i = 0; i < _columnDefinitions.Length; i++)
            {
                if (_columnDefinitions[i].ColumnName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    return i;
            }
            throw new IndexOutOfRangeException($"Field {name} not found");
        }
        public string GetString(int i) => Convert.ToString(GetValue(i));
        public object GetValue(int i)
        {
            if (Current == null)
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");

            return Current[i];
        }

        public int GetValues(object[] values)
        {
            if (Current == null)
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");

            // Copies only as many values as both arrays can hold: a 2-element array with 5 columns
            // receives the first two values, and the method returns 2.
            var length = Math.Min(values.Length, FieldCount);
            Array.Copy(Current, values, length);
            return length;
        }

        public bool IsDBNull(int i) => Current[i] == DBNull.Value;

        public int FieldCount => _columnDefinitions.Length;

        public object this[int i] => Current[i];

        public object this[string name] => Current[GetOrdinal(name)];

        public void Close() => throw new NotSupportedException();
        public DataTable GetSchemaTable() => throw new NotSupportedException();
        /// <summary>
        /// Advances to the next buffered row, because the buffer holds only a single result set.
        /// </summary>
        public bool NextResult() => Read();

        /// <summary>
        /// With two rows, the first call returns row one, the second removes row one and returns
        /// row two, and the third removes row two and returns false.
        /// </summary>
        public bool Read()
        {
            if (_data.Count == 0)
            {
                Current = null;
                return false;
            }

            // The head is the row that was last returned. It is removed only when Current is set,
            // so the first call does not skip row one.
            if (Current != null)
                _data.RemoveFirst();

            if (_data.Count > 0)
            {
                Current = _data.First.Value;
                return true;
            }

            Current = null;
            return false;
        }

        public int Depth { get; }
        public bool IsClosed { get; private set; }
        public int RecordsAffected { get; }
    }
}
