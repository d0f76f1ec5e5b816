/*
 * Whether an edit targets a type or an instance.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    public enum EditContext
    {
        Type = 0,
        Instance = 1
    }
}
