/*
 * A const, so a referencing assembly keeps the value it was built with.
 */
namespace Assemble.Common.Publisher
{
    public static class VersionConstants
    {
        public const string CurrentServiceVersion = "10.1.1";
    }
}
