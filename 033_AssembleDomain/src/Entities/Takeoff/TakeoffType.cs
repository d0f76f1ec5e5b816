namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Takeoff non-object levels
    /// </summary>
    public enum TakeoffType
    {
        /// <summary>
        /// Group is 0, so an unset takeoff type reads as Group.
        /// </summary>
        Group,
        Item,
        Level,
        Detail,
        Instance,
        Object
    }
}
