using Assemble.Domain.Entities.Takeoff;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Simple enum representing selection combinations
    /// </summary>
    public enum EditCombination
    {
        /// <summary>
        /// None is last, with value 4, so an unset combination reads as SingleGroup, not None.
        /// </summary>
        SingleGroup,
        SingleItem,
        SingleInstance,
        Mixed,
        None,
        Specification,
        Instance,
        NotSpecification
    }
}
