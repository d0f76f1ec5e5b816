using System.Text;
using System.Xml.Linq;
using Assemble.Data.Core.SqlServer;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using System.Data;
using System.Data.SqlClient;

namespace Assemble.Data.Readers.SqlServer
{
    /// <summary>
    /// Exposes a list of property/value rows as a forward-only data reader for SQL Server bulk copy
    /// into the Quantity or Data table.
    /// </summary>
    public class SqlBulkInsertObjectReader : BulkInsertObjectReader
    {
        private readonly List<string> _properties;
        private readonly Dictionary<string, int> _propertyToIndex;
        private object[] _currentItem;
        private readonly bool _isQuantity;
        private readonly HashSet<string> _sparseColumns;

        protected const string ColumnSetName = "SparseColumns";

        public override string TableName
        {
            get { return _isQuantity ? "Quantity" : "Data"; }
        }

        public static async Task<BulkInsertObjectReader> CreateAsync(
            SqlConnection connection,
            ModelVersion modelVersion,
            IList<IList<(LightweightPropertyMetadata, object)>> items,
            IList<long> sourceIds,
            bool isQuantity,
            SqlTransaction transaction = null,
            IList<long> sequenceNumbers = null,
            CancellationToken cancellationToken = default)
        {
            // Non-index-aligned columns are store in a sparse XML set.  Determine which columns apply to this model
            var sparseColumns = await connection
                .GetSparseColumnsAsync(modelVersion.DefaultSchemaName, isQuantity ? "Quantity" : "Data",
                    transaction, cancellationToken)
                .ConfigureAwait(false);

            // The catalog must be loaded before constructing; this throws if neither catalog is
            // loaded.
            var columnCatalog = GetColumnCatalog(modelVersion);

            return new SqlBulkInsertObjectReader(columnCatalog, items, sourceIds, sparseColumns, isQuantity,
                sequenceNumbers);
        }

        public override IEnumerable<string> Properties
        {
            get { return _properties; }
        }

        private SqlBulkInsertObjectReader(
            ILightweightModelVersionColumnCatalog columnCatalog,
            IList<IList<(LightweightPropertyMetadata, object)>> items,
            IList<long> sourceIds,
            HashSet<string> sparseColumns,
            bool isQuantity,
            IList<long> sequenceNumbers = null)
        {
            // When source ids are given they are consumed one per item, so the counts must match.
            if (sourceIds != null && sourceIds.Count != items.Count)
            {
                throw new ArgumentOutOfRangeException("sourceIds", "Number of entries must match items");
            }

            _isQuantity = isQuantity;
            _sparseColumns = sparseColumns;

            // Ordinary columns exclude CategoryName, every sparse column and columns of the other
            // kind (quantity vs data).
            _properties = columnCatalog.Metadata
                .Where(p => p.ColumnName != "CategoryName" && !_sparseColumns.Contains(p.ColumnName) &&
                            (
                                (_isQuantity && p.IsQuantity) || (!_isQuantity && !p.IsQuantity)
                            )
                )
                .Select(p => p.ColumnName)
                .ToList();

            // QUANTITIES NOTE: I am adding the missing SourceId, IsType and TypeId columns for quantity records here.
            // The metadata records don't include them since the Revit-specific table insert process doesn't need them
            // individually aligned and uses IdSinkModelVersionData to copy them into the Quantity table during quantity import.
            // Since we're not copying them, we need to add them here due to the refactor to do quantity imports via bulk copies directly.
            var hasSourceDocumentId =
                columnCatalog.Metadata.Any(p => p.ColumnName == "SourceDocumentId");
            // The single XML column set is only added when sparse columns exist, which Read relies
            // on when it looks it up.
            if (_sparseColumns.Count > 0)
            {
                _properties.Add(ColumnSetName);
            }

            if (_isQuantity)
            {
                if (hasSourceDocumentId)
                {
                    _properties.Add("SourceDocumentId");
                }

                // These are appended after any sparse column set, so for quantities their ordinals
                // follow the catalog columns.
                _properties.Add("SourceId");
                _properties.Add("IsType");
                _properties.Add("TypeId");
            }

            // Later duplicates overwrite earlier ones, so a repeated name maps to its last
            // position.
            _propertyToIndex = new Dictionary<string, int>(_properties.Count);
            for (var cnt = 0; cnt < _properties.Count; cnt++)
            {
                _propertyToIndex[_properties[cnt]] = cnt;
            }

            Enumerator = items.GetEnumerator();
            SourceIdEnumerator = sourceIds?.GetEnumerator();
            SequenceNumberEnumerator = sequenceNumbers?.GetEnumerator();
            // Reports the item count, not rows actually written.
            RecordsAffected = items.Count;
            _currentItem = new object[_properties.Count];
        }

        private IEnumerator<IList<(LightweightPropertyMetadata, object)>> Enumerator { get; set; }
        private IEnumerator<long> SourceIdEnumerator { get; set; }
        
        private IEnumerator<long> SequenceNumberEnumerator { get; set; }

        public override string GetName(int i)
        {
            return i < 0 || i >= _properties.Count ? null : _properties[i];
        }

        public override int GetOrdinal(string name)
        {
            return _propertyToIndex.TryGetValue(name, out int ret) ? ret : -1;
        }

        public override object GetValue(int i)
        {
            return this[i];
        }

        public override int FieldCount
        {
            get { return _properties.Count; }
        }

        public override object this[int i]
        {
            // Out-of-range ordinals and unset values both read as DBNull so bulk copy writes NULL.
            get { return i < 0 || i >= _currentItem.Length ? DBNull.Value : _currentItem[i] ?? DBNull.Value; }
        }

        public override object this[string name]
        {
            get
            {
                return _propertyToIndex.TryGetValue(name, out var ret) ? (_currentItem[ret] ?? DBNull.Value) : DBNull.Value;
            }
        }

        public override void Dispose()
        {
            Close();
        }

        public override void Close()
        {
            _currentItem = null;
            Enumerator?.Dispose();
            Enumerator = null;
            SourceIdEnumerator?.Dispose();
            SourceIdEnumerator = null;
            SequenceNumberEnumerator?.Dispose();
            SequenceNumberEnumerator = null;
        }

        public override bool NextResult()
        {
            return false;
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override bool IsClosed
        {
            get { return Enumerator == null; }
        }

        public override int RecordsAffected { get; }

        public override bool Read()
        {
            // A null item ends the read as if the list were exhausted, so later items are never
            // sent.
            if (!Enumerator.MoveNext() || Enumerator.Current == null)
            {
                return false;
            }

            // Needed to prevent stale values from a sparse column on the last record.
            Array.Clear(_currentItem, 0, _currentItem.Length);

            StringBuilder sparseColumnValue = null;

            foreach (var (metadata, value) in Enumerator.Current)
            {

                // Null values are skipped, leaving the cleared slot to read as DBNull.
                if (value == null || value == DBNull.Value)
                {
                    continue;
                }

                var columnName = metadata.ColumnName;

                // A column present both as ordinary and sparse always goes to its ordinary slot.
                if (_propertyToIndex.TryGetValue(columnName, out int fieldNum))
                {
                    _currentItem[fieldNum] = value;
                }
                else if (_sparseColumns.Contains(columnName))
                {
                    sparseColumnValue = sparseColumnValue ?? new StringBuilder(1024);
                    // Each sparse value becomes one element named after its column, e.g. a value 5
                    // in column Foo gives <Foo>5</Foo>.
                    sparseColumnValue.Append(new XElement(columnName, value));
                }
            }

            if (sparseColumnValue != null)
            {
                var outputColumn =
                    _propertyToIndex[ColumnSetName]; // This column should always exist since _sparseColumns.Contains must have returned true
                _currentItem[outputColumn] = sparseColumnValue.ToString();
            }

            if (SourceIdEnumerator == null)
            {
                // In bulk import, there is always a SourceId column in the list of properties and
                // this gets copied to IdSinkModelVersionData by the external entity adapter.
                // We don't have any other way to ensure it should be set since search specifically excludes it
                // from the list of properties we return and the -1 value is valid as the document missing source id.
                var fieldNumSid = _propertyToIndex["SourceId"];
                // Without supplied source ids, each item must carry its own SourceId; this throws
                // if there is no SourceId column or its value is missing.
                if (_currentItem[fieldNumSid] == null)
                {
                    throw new ArgumentOutOfRangeException("_currentItem",
                        "Required columns are missing or values are null: SourceId");
                }
            }
            else
            {
                // For quantity import we need to track which source ID is mapped to it.
                // Some takeoffs (specifically time and CFM) attach to multiple items and we need to copy
                // that to the final import target as separate records and know how to relate the table
                // with our entity types.
                SourceIdEnumerator.MoveNext();
                var fieldNumSid = _propertyToIndex["SourceId"];
                _currentItem[fieldNumSid] = SourceIdEnumerator.Current;
                // Forge the SourceDocumentId if it doesn't exist in the metadata because we can compute this
                // at import time if we don't know it ahead of time.
                if (_propertyToIndex.TryGetValue("SourceDocumentId", out fieldNumSid))
                {
                    if (_currentItem[fieldNumSid] == null)
                    {
                        // A missing SourceDocumentId is written as 0 rather than NULL.
                        _currentItem[fieldNumSid] = 0;
                    }
                }
            }

            if (SequenceNumberEnumerator != null)
            {
                // The sequence enumerator advances every row even when there is no
                // BimOsSequenceNumber column, keeping it aligned with the items.
                SequenceNumberEnumerator.MoveNext();
                if (_propertyToIndex.TryGetValue("BimOsSequenceNumber", out var fieldNumSeq))
                {
                    _currentItem[fieldNumSeq] = SequenceNumberEnumerator.Current;
                }
            }

            return true;
        }
        
        private static ILightweightModelVersionColumnCatalog GetColumnCatalog(ModelVersion modelVersion)
        {
            // The lightweight catalog is preferred; the full catalog is only used when the
            // lightweight one is missing or not loaded.
            var columnCatalog = modelVersion.LightweightColumnCatalog;
            if (columnCatalog == null || !columnCatalog.IsMetadataLoaded)
            {
                columnCatalog = modelVersion.ColumnCatalog;
                if (columnCatalog == null || !columnCatalog.IsMetadataLoaded)
                {
                    throw new ArgumentException("The column catalog is not loaded.", nameof(modelVersion));
                }
            }

            return columnCatalog;
        }
    }
}
