/*
 * Exposes a replaceable unit, a display unit and a HasUnit flag.
 */
using Assemble.Domain.Entities;

namespace Assemble.Domain.Interfaces
{
    public interface IUnitReplaceable
    {
        Unit ReplaceableUnit { get; }
        Unit DisplayUnit { get; }
        bool HasUnit { get; }
    }
}
