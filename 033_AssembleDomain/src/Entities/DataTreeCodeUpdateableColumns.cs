using System;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The columns of a data tree code that may be updated.
    /// </summary>
    [Flags]
    public enum DataTreeCodeUpdateableColumns
    {
        /// <summary>
        /// Values are powers of two so that they combine; for example, Code | ParentId is 5.
        /// </summary>
        None = 0,
        Code = 1,
        Description = 2,
        ParentId = 4,
        ExtendedProperties = 8,
    }
}
