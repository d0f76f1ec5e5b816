using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Assemble.Desktop.Tests.Client
{
    /// <summary>
    /// The sign-in window is WinForms, which under Mono needs an X display: without DISPLAY an Xvfb server is
    /// started for the test run (it ends with its last client).
    /// </summary>
    internal static class XDisplay
    {
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix || Environment.GetEnvironmentVariable("DISPLAY") != null) return true;
            var number = 90 + new Random().Next(100);
            Process.Start(new ProcessStartInfo("Xvfb", $":{number} -nolisten tcp -terminate") { UseShellExecute = false });
            for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); i++) Thread.Sleep(50);
            Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
            return true;
        });

        public static void Ensure() => _ = Started.Value;
    }
}
