using System.Collections.Generic;
using System;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// Column catalog entry of a model version: a data or quantity column with its display,
    /// units and aggregation rule.
    /// </summary>
    public class PropertyMetadata : LightweightPropertyMetadata, IPropertyMetadata, ICloneable
    {
        private static readonly HashSet<string> NumericDataTypes = new HashSet<string>
        {
            "quantity", "int", "bigint", "float", "decimal", "double", "numeric", "real", "currency", "integer", "long", "number"
        };

        /// <summary>
        /// Lower-case names of id columns that are never aggregated.
        /// </summary>
        public static readonly HashSet<string> IdsNotToAggregate = new HashSet<string>
        {
            "sourceid", "typeid", "pk", "typepk", "datapk", "sourcedocumentid", "categoryid",
            Constants.AssembleIdPropertyName.ToLowerInvariant(), Constants.AssembleTypeIdPropertyName.ToLowerInvariant()
        };

        public virtual string PropertyName { get; set; }
        public virtual int? DataTreeId { get; set; }
        public virtual bool IsAssemble { get; set; }
        public virtual bool IsCustom { get; set; }
        public virtual string TableName { get; set; }
        public virtual PropertySource Source { get; set; }
        public virtual string ExcelColumnDisplay => Display;

        public string TableAlias { get; set; }
        public string Format { get; set; }
        public string SourceStorageType { get; set; }
        public string ReferencedCategory { get; set; }
        public Unit Unit { get; set; }
        public Unit SourceUnit { get; set; }
        public AggregationRule AggregationRule { get; set; }
        public bool IsVariance { get; set; }
        public bool IsAssemblyCodeProperty { get; set; }
        public bool IsReference => !string.IsNullOrEmpty(ReferencedCategory);

        public bool IsNumeric => DataType != null && NumericDataTypes.Contains(DataType.ToLowerInvariant());
        public bool IsString => !IsNumeric;

        /// <summary>
        /// "Length (m)" for a quantity with a unit, else the display name.
        /// </summary>
        public string DisplayWithUnit => Unit == null ? Display : $"{Display} ({Unit.Abbreviation})";

        /// <summary>
        /// Display name qualified by the kind of column, so equal names from model, Assemble and
        /// custom columns stay apart.
        /// </summary>
        public string DisplayTypeCustomAssemble => $"{Display}|{DataType}|{IsCustom}|{IsAssemble}";

        /// <summary>
        /// Column id used when one name stands for both a string and a numeric column,
        /// e.g. "Mark_string"; a prefix is put in front of the name.
        /// </summary>
        public string GetFederatedId(string prefix) => (prefix + PropertyName) + "_" + (IsString ? "string" : "numeric");

        public bool IsDataTree => DataTreeId.HasValue;

        /// <summary>
        /// CLR type of the column's values, from DataType; text and unknown types give string.
        /// </summary>
        public virtual System.Type Type
        {
            get
            {
                switch (DataType?.ToLowerInvariant())
                {
                    case "int": case "integer": return typeof(int);
                    case "bigint": case "long": return typeof(long);
                    case "bit": case "bool": case "boolean": return typeof(bool);
                    case "date": case "datetime": return typeof(DateTime);
                    default: return IsNumeric ? typeof(double) : typeof(string);
                }
            }
        }

        public object Clone() => MemberwiseClone();

        /// <summary>
        /// Equal when the property name and the string/numeric kind agree.
        /// </summary>
        public static readonly IEqualityComparer<PropertyMetadata> PropertyMetadataComparer = new MetadataComparer();

        public override string ToString() => PropertyName;

        private class MetadataComparer : IEqualityComparer<PropertyMetadata>
        {
            public bool Equals(PropertyMetadata x, PropertyMetadata y) =>
                ReferenceEquals(x, y) || x != null && y != null && x.PropertyName == y.PropertyName && x.IsString == y.IsString;

            public int GetHashCode(PropertyMetadata obj) => obj.PropertyName?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// Compares catalog entries by key, so a union of two catalogs keeps one entry per column.
    /// </summary>
    public class PropertyMetadataDictionaryEqualityComparer : IEqualityComparer<KeyValuePair<string, PropertyMetadata>>
    {
        public bool Equals(KeyValuePair<string, PropertyMetadata> x, KeyValuePair<string, PropertyMetadata> y) => x.Key == y.Key;

        public int GetHashCode(KeyValuePair<string, PropertyMetadata> obj) => obj.Key?.GetHashCode() ?? 0;
    }
}
