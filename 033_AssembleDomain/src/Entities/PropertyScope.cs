/*
 * Whether a property applies to types, instances or both.
 */
namespace Assemble.Domain.Entities
{
    public enum PropertyScope
    {
        Type = 0,

        Instance = 1,

        TypeAndInstance = 2
    }
}
