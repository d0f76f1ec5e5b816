/*
 * Plain data holder describing one column: its table, display text, data type and definition,
 * custom, assembled and unique flags, and source parameter and storage details, with no behavior
 * of its own.
 */
using MicroOrm.Dapper.Repositories.Attributes;
using Newtonsoft.Json;

namespace FenleNo.Persistence
{
    public class ModelColumn
    {
        public string ColumnName { get; set; }
        public string TableName { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// Nullable, so a column may carry no dimension type at all.
        /// </summary>
        public int? DimensionTypeId { get; set; }
        public string DataType { get; set; }
        public string DataTypeDefinition { get; set; }
        public bool IsCustom { get; set; }
        public bool IsAssemble { get; set; }
        public bool IsUnique { get; set; }
        public string PropertyName { get; set; }
        public string SourceParameterType { get; set; }
        public string SourceParameterGroup { get; set; }
        public string SourceStorageType { get; set; }
        public string ReferencedCategory { get; set; }
    }
}
