using Assemble.Domain.BusinessObjects.Sets;

namespace Assemble.Domain.BusinessObjects.Sets
{
    /// <summary>
    /// Ways in which two sets can be related.
    /// </summary>
    public enum SetRelationship
    {
        /// <summary>
        /// Sets are <b>not</b> related in any way.
        /// </summary>
        Unrelated,

        /// <summary>
        /// Source does <b>not</b> contain Target,
        /// in other words no common elements.
        /// </summary>
        NotContaining,

        /// <summary>
        /// Source has members in common with the
        /// Target, but Source is not itself a
        /// subset of the Target.
        /// </summary>
        PartiallyContains,

        /// <summary>
        /// Source is a subset of the Target.
        /// </summary>
        FullyContains,
    }
}
