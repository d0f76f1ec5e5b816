using System;

using Assemble.Domain.BusinessObjects;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    /// <summary>
    /// The permissible data types of the assemble properties to be persisted in the
    /// <c>diagramview_assembleproperties</c> columns along with their SQL definitions that
    /// variously take the field length as a parameter.
    /// </summary>
    public enum PersistenceDataTypes
    {
        /// <summary>
        /// String, DataTree and DataTreeDescription all use nvarchar({0}), so each needs a field
        /// length for the {0} placeholder.
        /// </summary>
        [DataTypeDescriptor("string", "nvarchar({0})")]
        String,

        [DataTypeDescriptor("int", null)]
        Integer,

        [DataTypeDescriptor("bit", null)]
        Boolean,

        [DataTypeDescriptor("bigint", null)]
        LongInteger,

        [DataTypeDescriptor("float", null)]
        Float,

        /// <summary>
        /// Date is the only entry whose first descriptor ("date") differs from its SQL type
        /// ("datetime").
        /// </summary>
        [DataTypeDescriptor("date", "datetime")]
        Date,

        [DataTypeDescriptor("datatree", "nvarchar({0})")]
        DataTree,

        [DataTypeDescriptor("datatreedescription", "nvarchar({0})")]
        DataTreeDescription
    }
}
