using System.Collections.Generic;

namespace Assemble.Domain.Persistence
{
    /// <summary>
    /// One column of a model version's data tables: its SQL definition, catalog display and the
    /// source objects that supplied it.
    /// </summary>
    public class SqlColumnInformation
    {
        public string Name { get; set; }
        public string PropertyName { get; set; }
        public string OriginalPropertyName { get; set; }
        public string DisplayName { get; set; }
        public string DisplaySuffix { get; set; }
        public bool UseDisplaySuffix { get; set; }
        public string SqlDataType { get; set; }
        public string DimensionType { get; set; }
        public bool IsSparse { get; set; }
        public bool IsUnique { get; set; }
        public bool IsNotNull { get; set; }
        public bool IsQuantity { get; set; }
        public bool IsCustom { get; set; }
        public bool IsAssemble { get; set; }
        public bool IsVirtual { get; set; }
        public string ReferencedCategory { get; set; }
        public string SourceStorageType { get; set; }
        public string SourceParameterType { get; set; }
        public string SourceParameterGroup { get; set; }
        public long ObjectCount { get; set; }
        public bool SeparatedByDataType { get; set; }
        public List<SourceColumnInformation> ObjectInfos { get; set; } = new List<SourceColumnInformation>();

        /// <summary>
        /// Catalog data type: "quantity" for quantities, "string" for text columns, else the SQL type.
        /// </summary>
        public string DataType => IsQuantity ? "quantity"
            : SqlDataType != null && SqlDataType.ToLowerInvariant().Contains("char") ? "string" : SqlDataType;

        public string DataTypeDefinition { get; set; }

        /// <summary>
        /// True for SQL number types ("float", "int", "decimal(18,2)", ...), not for bit or text.
        /// </summary>
        public static bool IsNumeric(string sqlDataType)
        {
            var type = sqlDataType?.Split('(')[0].Trim().ToLowerInvariant();
            return type == "float" || type == "real" || type == "int" || type == "bigint" || type == "smallint"
                || type == "tinyint" || type == "decimal" || type == "numeric" || type == "money";
        }
    }

    /// <summary>
    /// Which source object supplied a value of a column.
    /// </summary>
    public class SourceColumnInformation
    {
        public string ColumnName { get; set; }
        public long SourceId { get; set; }
        public long SourceDocumentId { get; set; }
        public bool IsReadOnly { get; set; }
        public bool InheritedFromType { get; set; }
    }
}
