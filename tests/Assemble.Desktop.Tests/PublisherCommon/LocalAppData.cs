using System;
using System.IO;

namespace Assemble.Desktop.Tests.PublisherCommon
{
    // The wizard keeps its settings and cookies under the local application data folder, which
    // Mono takes from XDG_DATA_HOME: each test points it at a folder of its own.
    public abstract class LocalAppData : IDisposable
    {
        protected readonly string DataHome = Path.Combine(Path.GetTempPath(), "h-" + Guid.NewGuid().ToString("N"));
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        protected LocalAppData()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            if (Directory.Exists(DataHome)) Directory.Delete(DataHome, true);
        }
    }
}
