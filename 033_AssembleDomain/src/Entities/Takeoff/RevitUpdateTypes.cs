using System;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Revit update types. Type, Instance or both
    /// </summary>
    [Flags]
    public enum RevitUpdateTypes
    {
        /// <summary>
        /// Type | Instance is 3, which means both kinds of update.
        /// </summary>
        None = 0,
        Type = 1,
        Instance = 2,
        Unknown
    }
}
