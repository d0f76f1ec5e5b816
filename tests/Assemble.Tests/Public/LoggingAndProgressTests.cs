/*
 * Checks that LogManagerWrapper routes a caller-named logger to a Microsoft.Extensions.Logging
 * core logger, and tests two progress calculations. Sink records each entry as
 * "category|level|message" so a whole log call can be compared as one string.
 */
using System;
using System.Collections.Generic;
using Assemble.Public.Logging;
using Assemble.Public.Publish;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Assemble.Tests.Public
{
    public class LoggingAndProgressTests
    {
        private class Sink : Microsoft.Extensions.Logging.ILogger
        {
            public readonly List<string> Entries = new List<string>();
            public string Category;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;
            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                => Entries.Add($"{Category}|{logLevel}|{formatter(state, exception)}");
        }

        [Fact]
        public void ClassLogger_IsNamedAfterCallerAndRoutedToCoreLogger()
        {
            var sink = new Sink();
            // The getter receives the logger name and stores it in Category. The getter is static
            // state, so the finally block resets it to null to keep it from leaking into other
            // tests.
            LogManagerWrapper.SetCoreLoggerGetter(name => { sink.Category = name; return sink; });
            try
            {
                // The wrapper's Warn level should arrive as Warning, and "{0}" should be formatted
                // with "C".
                LogManagerWrapper.GetCurrentClassLogger().Log(Assemble.Public.Logging.LogLevel.Warn, "disk {0} full", "C");
            }
            finally
            {
                LogManagerWrapper.SetCoreLoggerGetter(null);
            }

            // The category is the calling class's full type name, taken by GetCurrentClassLogger.
            Assert.Equal(new[] { $"{typeof(LoggingAndProgressTests).FullName}|Warning|disk C full" }, sink.Entries);
        }

        [Fact]
        public void ProcessProgress_EstimatesCompletionFromElapsedTime()
        {
            // Trace: 30 s for 25 of 100 is 1.2 s per unit; the remaining 75 units give 90 s. The
            // 80 to 100 s range allows for clock movement during the test.
            var progress = new Assemble.Public.Data.ProcessProgress { StartTime = DateTime.UtcNow.AddSeconds(-30), Value = 25, Maximum = 100 };

            // 30 s for a quarter leaves about 90 s.
            Assert.InRange(progress.EstimatedCompletionTime, DateTime.UtcNow.AddSeconds(80), DateTime.UtcNow.AddSeconds(100));
        }

        [Fact]
        public void Progress_ReportsSnapshotsAndCapsAtMaximum()
        {
            // With Maximum 2, the first NewObject gives 1/2 = 50% and the third would be 150%, so
            // it is capped at 100. Each call returns its own snapshot.
            var progress = new PublishProgress { Maximum = 2 };
            var first = progress.NewObject();
            progress.NewObject();
            var capped = progress.NewObject();

            Assert.Equal(50, first.PercentComplete);
            Assert.Equal(100, capped.PercentComplete);
            // Success produces a PublishSuccessful event, while the capped snapshot still reports
            // PublishObject.
            Assert.Equal(PublishEvent.PublishSuccessful, progress.Success().Event);
            Assert.Equal(PublishEvent.PublishObject, capped.Event);
        }
    }
}
