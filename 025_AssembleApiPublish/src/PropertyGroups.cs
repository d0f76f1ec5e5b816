/*
 * Holds a string constant naming a property group, for shared use.
 */
namespace Assemble.Api.Publish
{
    public static class PropertyGroups
    {
        public const string Identity = "Identity Data";
    }
}
