/*
 * A named on/off switch exposed read-only as Name and IsOn.
 */
namespace Assemble.Public.Data
{
    public interface IToggle
    {
        string Name { get; }

        bool IsOn { get; }
    }
}
