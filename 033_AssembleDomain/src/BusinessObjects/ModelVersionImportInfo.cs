/*
 * Column metadata and row data for importing a model version, keyed per instance by MergedKey. It
 * also provides a comparer that orders data type names by a fixed precedence.
 */
using System.Collections.Generic;

namespace Assemble.Domain.BusinessObjects
{
public class ModelVersionImportColumnInfo
    {
        public long SourceId { get; set; }

        public string Name { get; set; }

        public string Label { get; set; }

        public bool IsReadOnly { get; set; }

        public string DataType { get; set; }
        
        public string SourceParameterType { get; set; }

        public bool IsType { get; set; }

        public long SourceDocumentId { get; set; }
    }

    /// <summary>
    /// Orders names by position in the precedence list, from "bit" up to "string". Equal names,
    /// ignoring case, return 0 even when unlisted. Otherwise the first listed name met decides:
    /// Compare("int", "float") returns -1 and Compare("string", "bit") returns 1. If neither name
    /// is listed, it throws.
    /// </summary>
    public class DataTypeComparer : IComparer<string>
    {
        private readonly string[] _dataTypePrecedence = new[] { "bit", "int", "bigint", "float", "quantity", "string" };

        public int Compare(string x, string y)
        {
            if (x.Equals(y, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return 0;
            }
            else
            {
                for (int i = 0; i < _dataTypePrecedence.Length; i++)
                {
                    string type = _dataTypePrecedence[i];

                    if (x.Equals(type, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        return -1;
                    }
                    else if (y.Equals(type, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        return 1;
                    }
                }

                throw new System.InvalidOperationException(
                    $"data type must be one of the following: [{string.Join(", ", _dataTypePrecedence)}]");
            }
        }
    }

    public class ModelVersionImportInfo
    {
        public Dictionary<MergedKey, List<ModelVersionImportColumnInfo>> Metadata { get; set; }

        public Dictionary<MergedKey, IDictionary<string, object>> Data { get; set; }
    }

    /// <summary>
    /// Composite key of source document id and source id, used as the dictionary key in
    /// ModelVersionImportInfo.
    /// </summary>
    public struct MergedKey
    {
        public MergedKey(long sourceDocumentId, long sourceId)
        {
            SourceDocumentId = sourceDocumentId;
            SourceId = sourceId;
        }

        /// <summary>
        /// Combines the ids as SourceDocumentId * 7 + SourceId without overflow checks. For
        /// example, (2, 5) gives 19. Different keys can collide, such as (1, 0) and (0, 7); Equals
        /// tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((((SourceDocumentId) * 7) + SourceId)).GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MergedKey))
            {
                return base.Equals(obj);
            }

            MergedKey otherKey = (MergedKey)obj;
            return otherKey.SourceDocumentId == SourceDocumentId && otherKey.SourceId == SourceId;
        }

        public override string ToString()
        {
            return $"MK ({SourceDocumentId}:{SourceId})";
        }

        public long SourceId { get; }

        public long SourceDocumentId { get; }
    }
}
