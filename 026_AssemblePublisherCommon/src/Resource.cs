/*
 * Looks up strings in the executing assembly's Properties.Resources table, always for the "en"
 * culture, whatever the current UI culture is.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Assemble.Publisher.Common
{
    public static class Resource
    {
        private static readonly Assembly _assembly;

        static Resource()
        {
            _assembly = Assembly.GetExecutingAssembly();
        }

        public static String String(System.String name)
        {
            var rm = new ResourceManager(
                            "Assemble.Publisher.Common.Properties.Resources",
                            _assembly);
            // ResourceManager.GetString returns null when no resource has this name.
            return rm.GetString(name, CultureInfo.GetCultureInfo("en"));
        }
    }
}
