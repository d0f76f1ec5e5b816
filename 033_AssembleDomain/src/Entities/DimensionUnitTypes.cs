/*
 * Measurement systems; starting at one leaves zero without a named member.
 */
using Assemble.Domain.Entities;

namespace Assemble.Domain.Entities
{
    public enum DimensionUnitTypes
    {
        Imperial = 1,
        Metric = 2
    }
}
