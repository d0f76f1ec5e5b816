/*
 * Adapts the program's ILogger onto an NLog logger. It translates each level through a fixed table
 * and forwards the exception, message and arguments to the matching NLog Log overload, and it
 * takes its name straight from the wrapped logger.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Public.Logging
{
    public class NLogLogger : ILogger
    {
        private readonly NLog.ILogger _logger;

        public NLogLogger(NLog.ILogger logger)
        {
            _logger = logger;
        }

        public void Log(LogLevel level, Exception exception)
        {
            // The exception is logged without a message of its own.
            _logger.Log(GetLevel(level), exception);
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            _logger.Log(GetLevel(level), message, args);
        }

        public void Log(LogLevel level, Exception exception, string message, params object[] args)
        {
            _logger.Log(GetLevel(level), exception, message, args);
        }

        public string Name => _logger.Name;

        /// <summary>
        /// Every program level has a same-named NLog level, Off included, so only values outside
        /// the enum reach the Debug fallback.
        /// </summary>
        private static readonly Dictionary<LogLevel, NLog.LogLevel> Map = new Dictionary<LogLevel, NLog.LogLevel>
        {
            { LogLevel.Off, NLog.LogLevel.Off},
            { LogLevel.Trace, NLog.LogLevel.Trace },
            { LogLevel.Debug, NLog.LogLevel.Debug },
            { LogLevel.Info, NLog.LogLevel.Info },
            { LogLevel.Warn, NLog.LogLevel.Warn },
            { LogLevel.Error, NLog.LogLevel.Error },
            { LogLevel.Fatal, NLog.LogLevel.Fatal }
        };

        private static NLog.LogLevel GetLevel(LogLevel level)
        {
            return Map.TryGetValue(level, out var nLogLevel) ? nLogLevel : NLog.LogLevel.Debug;
        }
    }
}
