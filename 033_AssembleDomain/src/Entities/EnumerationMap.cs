/*
 * Stores one enumeration entry: an integer and its text for a property, a data source, and an
 * optional category name.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class EnumerationMap : EntityObject
    {
        /// <summary>
        /// New maps default to the Revit data source.
        /// </summary>
        public EnumerationMap()
        {
            Datasource = Datasource.Revit;
        }

        public virtual string PropertyName { get; set; }
        public virtual int IntValue { get; set; }
        public virtual string TextValue { get; set; }
        public virtual Datasource Datasource { get; set; }
        public virtual string CategoryName { get; set; }
    }
}
