namespace Assemble.Domain.Entities.Schema
{
    /// <summary>
    /// Row property info.
    /// </summary>
    public class RowPropertyInfo
    {
        /// <summary>
        /// Gets or sets the source id.
        /// </summary>
        public long SourceId { get; set; }

        /// <summary>
        /// Gets or sets the category name.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets the enum id (if the property is an enumeration type).
        /// </summary>
        public int? EnumId { get; set; }

        /// <summary>
        /// Gets or sets the enum column name (if the property is an enumeration type).
        /// </summary>
        public string EnumColumnName { get; set; }

        /// <summary>
        /// Gets or sets the property type.
        /// </summary>
        public string TypeName { get; set; }
    }

    /// <summary>
    /// Row value info.
    /// </summary>
    public class RowValueInfo
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// Row id info
    /// </summary>
    public class RowIdInfo
    {
        /// <summary>
        /// Gets or sets the source id.
        /// </summary>
        public long SourceId { get; set; }
    }
}
