/*
 * Builds a health report for a service. Healthy, Degraded and Unhealthy pass the fixed level
 * strings "GOOD", "WARNING" and "CRITICAL" to GetResult, which reads the service name and version
 * from the given assembly's file. Each instance also records a masked machine name and a
 * round-trip UTC timestamp when it is constructed.
 */
using System.Diagnostics;
using System.Reflection;

namespace Assemble.Public.Data
{
    public class HealthResult
    {
        public static HealthResult Healthy(Assembly productAssembly, string details)
        {
            return GetResult(productAssembly,"GOOD",details);
        }

        public static HealthResult Degraded(Assembly productAssembly, string details)
        {
            return GetResult(productAssembly, "WARNING", details);
        }

        public static HealthResult Unhealthy(Assembly productAssembly, string details)
        {
            return GetResult(productAssembly, "CRITICAL", details);
        }

        /// <summary>
        /// Any other level string can be passed here directly; the three factories only fix which
        /// string is used.
        /// </summary>
        public static HealthResult GetResult(Assembly productAssembly, string overall, string details)
        {
            return new HealthResult
            {
                Service = GetService(productAssembly),
                Version = GetVersion(productAssembly),
                OverallHealth = overall,
                Details = details
            };
        }

        public string OverallHealth { get; set; }

        public string Details { get; set; }

        public string Service { get; set; }

        public string Version { get; set; }
        
        /// <summary>
        /// Each call reads the version resource of the file at productAssembly.Location again.
        /// </summary>
        private static string GetService(Assembly productAssembly)
        {
            return FileVersionInfo.GetVersionInfo(productAssembly.Location).FileDescription;
        }

        private static string GetVersion(Assembly productAssembly)
        {
            return FileVersionInfo.GetVersionInfo(productAssembly.Location).ProductVersion;
        }

        private static string Obfuscate(string s)
        {
            if (s == null) return s;

            // Keeps Length/3 characters at the front and Length/3+1 at the back; for a 9-character
            // name, that is the first 3 and the last 4, joined by "...".
            var part = s.Length / 3;
            var firstThird = s.Substring(0, part);
            var lastThird = s.Substring(s.Length - part - 1);

            return firstThird + "..." + lastThird;
        }

        /// <summary>
        /// Both initializers run per instance, so every report carries the time it was created.
        /// </summary>
        public string MachineName { get; set; } = Obfuscate(System.Environment.MachineName);
        public string Timestamp { get; set; } = System.DateTime.UtcNow.ToString("o");
    }
}
