/*
 * Marks a type that exposes a read-only long SourceId.
 */
namespace Assemble.Public.Data.InstanceSets
{
    public interface IHaveSourceId
    {
        long SourceId { get; }
    }
}
