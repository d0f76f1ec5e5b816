using System;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// A saved grouping of takeoff rows: an ordered list of property names stored in one text column.
    /// </summary>
    public class TakeoffGrouping : EntityObject
    {
        private const string FieldListSeparator = "@_FieldSeparator_@";

        public virtual string Name { get; set; }
        public virtual bool AllowEditing { get; set; }
        public virtual string Properties { get; set; }

        public virtual string[] GetFieldList()
        {
            return string.IsNullOrWhiteSpace(Properties)
                ? new string[0]
                : Properties.Split(new[] { FieldListSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }

        public virtual void SetFieldList(string[] fields)
        {
            Properties = string.Join(FieldListSeparator, fields);
        }
    }
}
