/*
 * Integration tests for LogglyTarget, an NLog target, that stand up a local HttpListener as its
 * endpoint. ListenAsLoggly must run before the target sends, because it is what points the
 * LOGGLY_URL environment variable at the listener. Receive then waits for one request and returns
 * its context and body. The tests check the bulk URL, the tags and the JSON fields, and that
 * disposing the target sends events still queued.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Assemble.Common.Services.Logging;
using NLog;
using NLog.Config;
using Xunit;

namespace Assemble.Tests.CommonServices
{
    public class LogglyTargetTests
    {
        // A listener on a free loopback port, which LOGGLY_URL points the target at.
        private static HttpListener ListenAsLoggly()
        {
            // Binding to port 0 lets the OS pick a free port; it is read back from LocalEndpoint
            // and released so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The variable is process-wide and stays set after the test returns.
            Environment.SetEnvironmentVariable("LOGGLY_URL", $"http://127.0.0.1:{port}");
            return listener;
        }

        private static async Task<(HttpListenerContext, string)> Receive(HttpListener listener)
        {
            var received = listener.GetContextAsync();
            // WhenAny returns the receive task only if a request arrives before the 30-second
            // delay ends, so a target that never sends fails the test instead of hanging it.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(TimeSpan.FromSeconds(30))));
            var context = received.Result;
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            // Closing the response lets the sender's request complete.
            context.Response.Close();
            return (context, body);
        }

        [Fact]
        public async Task LogglyTarget_SendsQueuedEventsInABatch()
        {
            using var listener = ListenAsLoggly();

            var factory = new LogFactory();
            var config = new LoggingConfiguration(factory);
            // Each test configures its own LogFactory, so the target is not added to the global
            // NLog configuration.
            config.AddRuleForAllLevels(new LogglyTarget { LogglyToken = "tok", ApplicationName = "Tests", SiteName = "s1" });
            factory.Configuration = config;
            factory.GetLogger("Assemble.Tests.Shipper").Warn("disk {0} full", "C");

            var (context, body) = await Receive(listener);

            // The token follows /bulk/ in the path, and the tag segment that comes after it
            // includes App-Tests, built from ApplicationName.
            Assert.StartsWith("/bulk/tok/tag/", context.Request.Url.AbsolutePath);
            Assert.Contains("App-Tests", context.Request.Url.AbsolutePath);
            Assert.Contains("\"Message\":\"disk C full\"", body);
            // The last segment of the logger name becomes ClassName, and NLog's Warn level is
            // written as "Warning".
            Assert.Contains("\"ClassName\":\"Shipper\"", body);
            Assert.Contains("\"Level\":\"Warning\"", body);
        }

        [Fact]
        public async Task LogglyTarget_ShutdownSendsWhatIsQueuedAndReturnsPromptly()
        {
            using var listener = ListenAsLoggly();

            var factory = new LogFactory();
            var config = new LoggingConfiguration(factory);
            var target = new LogglyTarget { LogglyToken = "tok", ApplicationName = "Tests", SiteName = "s1" };
            config.AddRuleForAllLevels(target);
            factory.Configuration = config;
            factory.GetLogger("Assemble.Tests.Shipper").Error("stopping now");
            // Dispose runs on another task so the test can receive the flushed batch while it
            // runs, and it must finish within 20 seconds.
            var shutdown = Task.Run(() => ((IDisposable)target).Dispose());

            var (_, body) = await Receive(listener);

            Assert.Contains("\"Message\":\"stopping now\"", body);
            Assert.Same(shutdown, await Task.WhenAny(shutdown, Task.Delay(TimeSpan.FromSeconds(20))));
        }
    }
}
