/*
 * Bit flags for how objects vary between versions. Several aliases share the primary flags'
 * values.
 */
using System;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Variance Filters Enum with Flag for multiple values
    /// </summary>
    [Flags]
    public enum VarianceFilter
    {
        None = 0,
        Added = 1,
        Removed = 2,
        Changed = 4,
        Unchanged = 8,
        TypeOnly = 16,
        TypeChanged = 32,
        /// <summary>
        /// Aliases compare equal to the flag they name.
        /// </summary>
        New = Added,
        Omitted = Removed,
        ModifiedRecurrant = Changed,
        Recurrent = Unchanged,
        TypeModOnly = TypeChanged,
        /// <summary>
        /// All combines the six base flags: 1+2+4+8+16+32 = 63.
        /// </summary>
        All = Added | Removed | Changed | Unchanged | TypeOnly | TypeChanged,
        ShowAll = All
    }
}
