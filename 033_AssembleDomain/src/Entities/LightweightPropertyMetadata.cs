/*
 * Describes a column's metadata: name, display text, data type and uniqueness; the debugger shows
 * it as, for example, Area (quantity) unique.
 */
using Assemble.Domain.Core;
using System;
using System.Diagnostics;

namespace Assemble.Domain.Entities
{
    [DebuggerDisplay("{ColumnName,nq} ({DataType,nq}) {IsUnique?\"unique\":\"\",nq}")]
    public class LightweightPropertyMetadata : EntityObject
    {
        public virtual string ColumnName { get; set; }
        public virtual string Display { get; set; }
        public virtual string DataType { get; set; }
        /// <summary>
        /// True when DataType is quantity in any letter case; a null DataType gives false.
        /// </summary>
        public bool IsQuantity
        {
            get { return "quantity".Equals(DataType, StringComparison.OrdinalIgnoreCase); }
        }
        public string DataTypeDefinition { get; set; }
        public virtual bool IsUnique { get; set; }
    }
}
