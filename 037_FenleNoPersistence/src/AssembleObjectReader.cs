using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using Assemble.Domain.Entities;
using Assemble.Domain.Persistence;
using Type = System.Type;

namespace FenleNo.Persistence
{
    /// <summary>
    /// Feeds SqlBulkCopy one row per object: each non-sparse column by name, and the values of the
    /// sparse columns as the XML of the column set. Once the column set of a row would pass
    /// sparseColumnSetSizeThreshold characters, further sparse values are left out and their
    /// columns reported in SparseColumnsSkipped.
    /// </summary>
    public class AssembleObjectReader : DbDataReader
    {
        public const string SparseColumnsName = SchemaBuilder.ColumnSetName;

        private readonly List<SqlColumnInformation> _columns;
        private readonly List<SqlColumnInformation> _sparseColumns;
        private readonly IEnumerator<AssembleObject> _objects;
        private readonly int _sparseColumnSetSizeThreshold;
        private readonly HashSet<string> _skipped = new HashSet<string>();
        private readonly List<string> _names;

        public AssembleObjectReader(IEnumerable<SqlColumnInformation> columns, IEnumerable<AssembleObject> inventory, string sparseColumnsName,
            int sparseColumnSetSizeThreshold, bool maximizeRowSizeStorage, ModelVersion modelVersion, bool isQuantity = false)
        {
            var all = columns.ToList();
            _columns = all.Where(c => !c.IsSparse).ToList();
            _sparseColumns = all.Where(c => c.IsSparse).ToList();
            _names = _columns.Select(c => c.Name).Append(sparseColumnsName).ToList();
            _objects = inventory.GetEnumerator();
            _sparseColumnSetSizeThreshold = sparseColumnSetSizeThreshold;
        }

        public IEnumerable<string> SparseColumnsSkipped => _skipped;

        private object Value(SqlColumnInformation column) =>
            _objects.Current.Properties.TryGetPropertyValue(column.PropertyName ?? column.Name, out var property) ? property.Value : null;

        private string ColumnSet()
        {
            var xml = new StringBuilder();
            foreach (var column in _sparseColumns)
            {
                var value = Value(column);
                if (value == null)
                    continue;
                var element = $"<{XmlConvert.EncodeLocalName(column.Name)}>{SecurityElement.Escape(Convert.ToString(value is bool b ? (b ? 1 : 0) : value, CultureInfo.InvariantCulture))}</{XmlConvert.EncodeLocalName(column.Name)}>";
                if (_sparseColumnSetSizeThreshold > 0 && xml.Length + element.Length > _sparseColumnSetSizeThreshold)
                {
                    _skipped.Add(column.Name);
                    continue;
                }
                xml.Append(element);
            }
            return xml.Length == 0 ? null : xml.ToString();
        }

        public override bool Read() => _objects.MoveNext();
        public override object GetValue(int ordinal) => (ordinal < _columns.Count ? Value(_columns[ordinal]) : ColumnSet()) ?? DBNull.Value;
        public override int GetOrdinal(string name) => _names.IndexOf(name);
        public override string GetName(int ordinal) => _names[ordinal];
        public override int FieldCount => _names.Count;
        public override bool IsDBNull(int ordinal) => GetValue(ordinal) == DBNull.Value;
        public override Type GetFieldType(int ordinal) => typeof(object);
        public override string GetDataTypeName(int ordinal) => typeof(object).Name;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }
        public override bool HasRows => true;
        public override bool IsClosed => false;
        public override int RecordsAffected => -1;
        public override int Depth => 0;
        public override bool NextResult() => false;
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal));
    }
}
