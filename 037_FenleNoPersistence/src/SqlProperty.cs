/*
 * Describes a property stored in SQL by extending TypedProperty with a column type, a parameter
 * kind and several flags. SqlDataType returns DataType when one is set and otherwise infers a type
 * from Value's runtime type and DimensionType. The copy constructor relies on that inference to
 * choose ParameterType.
 */
using System;
using Assemble.Domain.Entities;
using Assemble.Domain.Extensions;
using Assemble.Domain.Interfaces;

namespace FenleNo.Persistence
{
    public class SqlProperty : TypedProperty
    {
        public SqlProperty(string name)
            : base(name)
        {
        }

        public SqlProperty(string name, object value)
            : base(name)
        {
            this.Value = value;
        }

        public SqlProperty(TypedProperty typedProperty)
            : base(typedProperty.Name)
        {
            this.Value = typedProperty.Value;
            this.DataType = typedProperty.DataType;
            this.DimensionType = typedProperty.DimensionType;
            // Must run after Value, DataType and DimensionType are copied, because SqlDataType
            // reads them. For example, a string Value with no DataType gives nvarchar(max) and so
            // Varchar, while an int Value gives Int.
            this.ParameterType = this.SqlDataType.Contains("varchar") ? ParameterType.Varchar : ParameterType.Int;
            this.SourceParameterGroup = typedProperty.SourceParameterGroup;
        }

        public string SqlDataType
        {
            get
            {
                // Never null: an explicit DataType wins, and otherwise GetSqlDataType always
                // returns a type name.
                return this.DataType ?? GetSqlDataType();
            }
            set
            {
                this.DataType = value;
            }
        }

        public ParameterType ParameterType { get; set; }

        private string GetSqlDataType()
        {
            // A null Value has no runtime type, so a quantity defaults to float and a null
            // non-quantity falls through to nvarchar(max).
            if (this.Value == null && this.IsQuantity)
            {
                return "float";
            }

            if (this.Value is bool)
            {
                return "bit";
            }

            if (this.Value is double)
            {
                return "float";
            }

            if (this.Value is int)
            {
                return "int";
            }

            if (this.Value is long)
            {
                return "bigint";
            }

            return "nvarchar(max)";
        }

        public bool IsQuantity
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.DimensionType);
            }
        }

        public bool IsCustom { get; set; }

        public bool IsUnique { get; set; }

        public long SourceId { get; set; }

        public long SourceDocumentId { get; set; }

        public bool IsType { get; set; }

        public string DisplayName { get; set; }
    }
}
