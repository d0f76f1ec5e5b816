using System;
using Assemble.Common.Extensions;

namespace Assemble.Domain.Entities.Schema
{
    /// <summary>
    /// Column info metadata.
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets or sets the sql data type.
        /// </summary>
        public virtual string SqlDataType { get; set; }
        
        /// <summary>
        /// Gets or sets the isNullable flag.
        /// </summary>
        public virtual bool IsNullable { get; set; }

        /// <summary>
        /// Gets or sets the max char length.
        /// </summary>
        public virtual int? MaxCharLength { get; set; }

        /// <summary>
        /// Gets or sets the numeric precision.
        /// </summary>
        public virtual int? NumericPrecision { get; set; }

        /// <summary>
        /// Gets or sets the date time precision.
        /// </summary>
        public virtual int? DateTimePrecision { get; set; }

        /// <summary>
        /// Calculated field to use for column header value display in the list of filters.
        /// </summary>
        public string Label
        {
            get
            {
                // Name must contain "___". The part before it is the column and the part after it
                // is the property. With no separator, index 1 is out of range and the getter
                // throws. Any text after a second "___" is ignored.
                string[] nameAndProperty = Name.Split(new string[] { "___" }, StringSplitOptions.None);
                return nameAndProperty[0].SplitCamelCase() + " (" + nameAndProperty[1].SplitCamelCase() + ")";
            }
        }
    }
}
