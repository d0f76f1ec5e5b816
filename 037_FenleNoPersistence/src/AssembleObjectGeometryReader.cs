/*
 * Exposes a sequence of AssembleObject items as a forward-only DbDataReader with ten fixed
 * columns: each item's id, its source document id and data from its geometry stream. The
 * constructor takes one enumerator from the items, and Read moves it forward. GetValue and both
 * indexers read Enumerator.Current, so a caller positions each row with Read before asking for
 * values. Column ordinals are positions in the static Fields list, and GetValue maps each ordinal
 * to a value of the current item or of its GeometryStream. When there is no stream or no usable
 * value, GetValue returns DBNull.Value, and Close clears the enumerator so that IsClosed reports
 * true.
 */
using Assemble.Domain.Entities;
using Type = System.Type;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace FenleNo.Persistence
{
    public class AssembleObjectGeometryReader : DbDataReader
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Column names in ordinal order. FieldCount, GetName, GetOrdinal and the case numbers in
        /// GetValue all depend on this order, so inserting or moving an entry shifts every column
        /// after it.
        /// </summary>
        public static readonly List<string> Fields = new List<string>
        {
           "SourceId",
           "SourceDocumentId",
           "Serialized",
           "Size",
           "Volume",
           "MaterialId",
           "VertexCount",
           "IndexCount",
           "SymbolId",
           "Transform"
        };

        /// <summary>
        /// The material map starts empty, so the MaterialId column comes out as DBNull.Value for
        /// every item read through this constructor.
        /// </summary>
        public AssembleObjectGeometryReader(IEnumerable<AssembleObject> items)
        {
            Items = items;
            Enumerator = Items.GetEnumerator();
            _materialIds = new Dictionary<Domain.Entities.Visualization.Material, int>();
        }

        /// <summary>
        /// Works like the other constructor, except that MaterialId values are looked up in the
        /// given map, keyed by the Material objects of the geometry streams.
        /// </summary>
        [Obsolete("Replaced by constructor without material ids.")]
        public AssembleObjectGeometryReader(IEnumerable<AssembleObject> items, Dictionary<Domain.Entities.Visualization.Material, int> materialIds)
        {
            Items = items;
            Enumerator = Items.GetEnumerator();
            _materialIds = materialIds;
        }

        /// <summary>
        /// Both constructors set this map, and case 5 of GetValue is the only place that reads it.
        /// </summary>
        [Obsolete]
        private readonly Dictionary<Domain.Entities.Visualization.Material, int> _materialIds;

        protected IEnumerable<AssembleObject> Items { get; private set; }
        protected IEnumerator<AssembleObject> Enumerator { get; private set; }

        /// <summary>
        /// IsClosed checks Enumerator for null, and HasRows reports false once Items is null, so
        /// the reader cannot be read again after this.
        /// </summary>
        public override void Close()
        {
            Enumerator = null;
            Items = null;
        }

        public override int Depth
        {
            get { throw new NotImplementedException(); }
        }

        public override int FieldCount => Fields.Count;

        public override bool GetBoolean(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override byte GetByte(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            throw new NotImplementedException();
        }

        public override char GetChar(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotImplementedException();
        }

        public override string GetDataTypeName(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override DateTime GetDateTime(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override decimal GetDecimal(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override double GetDouble(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override IEnumerator GetEnumerator()
        {
            throw new NotImplementedException();
        }

        public override Type GetFieldType(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override float GetFloat(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override Guid GetGuid(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override short GetInt16(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override int GetInt32(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override long GetInt64(int ordinal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only the upper bound is checked here. A negative ordinal reaches the List indexer, which
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public override string GetName(int ordinal)
        {
            if (ordinal >= Fields.Count)
            {
                throw new Exception("Unknown ordinal");
            }

            return Fields[ordinal];
        }

        /// <summary>
        /// Matching uses default string equality, so it is exact and case-sensitive. For example,
        /// "Volume" gives 4, while "volume" throws.
        /// </summary>
        public override int GetOrdinal(string name)
        {
            if (!Fields.Contains(name))
            {
                throw new Exception("Unknown field name");
            }

            return Fields.IndexOf(name);
        }

        public override DataTable GetSchemaTable()
        {
            throw new NotImplementedException();
        }

        public override string GetString(int ordinal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Ordinals below zero or above 9 return DBNull.Value instead of throwing, unlike GetName.
        /// A case that ends in break also falls through to DBNull.Value.
        /// </summary>
        public override object GetValue(int ordinal)
        {
            if (ordinal < 0)
                {
                    return DBNull.Value;
                }

                switch (ordinal)
                {
                    case 0:
                    {
                        return Enumerator.Current.Id;
                    }

                    case 1:
                    {
                        // An item without this property gets 0 rather than DBNull.Value in the
                        // SourceDocumentId column.
                        var hasSourceDocumentId = Enumerator.Current.Properties.Contains("Source Document Id_elementid");
                        if (!hasSourceDocumentId)
                        {
                            return 0;
                        }

                        // The property's Value is returned as it is, so the column gets whatever
                        // object type the property holds.
                        var sourceDocumentId = Enumerator.Current.Properties["Source Document Id_elementid"].Value;
                        return sourceDocumentId;
                    }

                    case 2:
                    {
                        // A stream whose Bytes is null yields null, not DBNull.Value. An item with
                        // no stream at all reaches the break and gets DBNull.Value.
                        if (Enumerator.Current.GeometryStream != null)
                        {
                            if (Enumerator.Current.GeometryStream.Bytes == null)
                            {
                                return null;
                            }

                            var serialized = Enumerator.Current.GeometryStream.Bytes.ToArray();
                            return serialized;
                        }

                        break;
                    }

                    case 3:
                    {
                        if (Enumerator.Current.GeometryStream != null)
                        {
                            return Enumerator.Current.GeometryStream.ByteSize;
                        }

                        break;
                    }

                    case 4:
                    {
                        // A positive or negative infinite volume is written as DBNull.Value. NaN
                        // is not filtered and passes through.
                        if (Enumerator.Current.GeometryStream != null &&
                            !double.IsInfinity(Enumerator.Current.GeometryStream.Extents.Volume))
                        {
                            return Enumerator.Current.GeometryStream.Extents.Volume;
                        }

                        break;
                    }

                    case 5:
                    {
                        // The null-conditional covers both a missing stream and a stream with no
                        // material.
                        if (Enumerator.Current.GeometryStream?.Material != null)
                        {
                            // A material that is not a key of _materialIds is stored as DBNull.
                            if (_materialIds.TryGetValue(Enumerator.Current.GeometryStream.Material, out var materialId))
                            {
                                return materialId;
                            }
                        }

                        break;
                    }

                    case 6:
                    {
                        if (Enumerator.Current.GeometryStream != null)
                        {
                            return Enumerator.Current.GeometryStream.VertexCount;
                        }

                        break;
                    }

                    case 7:
                    {
                        if (Enumerator.Current.GeometryStream != null)
                        {
                            return Enumerator.Current.GeometryStream.IndexCount;
                        }

                        break;
                    }

                    case 8:
                    {
                        if (Enumerator.Current.GeometryStream != null)
                        {
                            return Enumerator.Current.GeometryStream.SymbolId;
                        }

                        break;
                    }

                    case 9:
                    {
                        if (Enumerator.Current.GeometryStream != null)
                        {
                            if (Enumerator.Current.GeometryStream.Transform == null)
                            {
                                return null;
                            }

                            // Each transform element is converted with the BitConverter.GetBytes
                            // overload for its type, and the results are joined in order using the
                            // machine's byte order. For example, sixteen doubles at 8 bytes each
                            // give a 128-byte array.
                            return Enumerator.Current.GeometryStream.Transform.SelectMany(BitConverter.GetBytes)
                                .ToArray();
                        }

                        break;
                    }
                }

                // This is the shared fallback for unknown ordinals and for every case that broke
                // out of the switch.
                return DBNull.Value;
        }

        public override int GetValues(object[] values)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Any starts its own enumeration of Items, separate from Enumerator, so the answer does
        /// not depend on how many rows have been read.
        /// </summary>
        public override bool HasRows => Items != null && Items.Any();

        public override bool IsClosed => Enumerator == null;

        public override bool IsDBNull(int ordinal)
        {
            throw new NotImplementedException();
        }

        public override bool NextResult()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each call moves Current to the next item, and the call returns false once the items are
        /// used up.
        /// </summary>
        public override bool Read()
        {
            return Enumerator.MoveNext();
        }

        /// <summary>
        /// Count enumerates Items again, so this gives the total number of items no matter how far
        /// Read has moved.
        /// </summary>
        public override int RecordsAffected => Items.Count();

        public override object this[string name]
        {
            // Names go through GetOrdinal, so an unknown name throws, while an unknown integer
            // ordinal on the other indexer gives DBNull.Value.
            get { return GetValue(GetOrdinal(name)); }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }
    }
}
