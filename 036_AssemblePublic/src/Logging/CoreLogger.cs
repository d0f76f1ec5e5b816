/*
 * Adapts the program's own ILogger onto Microsoft.Extensions.Logging. Each Log call asks the
 * supplied getter for a logger under this instance's name, converts the level through a fixed
 * table, and forwards the message, arguments and exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Assemble.Public.Logging
{
    public class CoreLogger : ILogger
    {
        private readonly Func<string, Microsoft.Extensions.Logging.ILogger> _getLogger;

        public CoreLogger(string name, Func<string, Microsoft.Extensions.Logging.ILogger> getLogger)
        {
            // The getter is kept rather than called here, so every Log call goes to whatever
            // logger it returns for this name at that moment.
            _getLogger = getLogger;
            Name = name;
        }

        public void Log(LogLevel level, Exception exception)
        {
            // No message is supplied, so the entry carries an empty message string beside the
            // exception.
            _getLogger(Name).Log(GetLevel(level), exception, string.Empty);
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            _getLogger(Name).Log(GetLevel(level), message, args);
        }

        public void Log(LogLevel level, Exception exception, string message, params object[] args)
        {
            _getLogger(Name).Log(GetLevel(level), exception, message, args);
        }

        public string Name { get; }

        /// <summary>
        /// Off maps to None and Fatal maps to Critical. The other five levels keep their meaning,
        /// with Info and Warn spelled out in full.
        /// </summary>
        private static readonly Dictionary<LogLevel, Microsoft.Extensions.Logging.LogLevel> Map = new Dictionary<LogLevel, Microsoft.Extensions.Logging.LogLevel>
        {
            { LogLevel.Off, Microsoft.Extensions.Logging.LogLevel.None},
            { LogLevel.Trace, Microsoft.Extensions.Logging.LogLevel.Trace },
            { LogLevel.Debug, Microsoft.Extensions.Logging.LogLevel.Debug },
            { LogLevel.Info, Microsoft.Extensions.Logging.LogLevel.Information },
            { LogLevel.Warn, Microsoft.Extensions.Logging.LogLevel.Warning },
            { LogLevel.Error, Microsoft.Extensions.Logging.LogLevel.Error },
            { LogLevel.Fatal, Microsoft.Extensions.Logging.LogLevel.Critical }
        };

        private static Microsoft.Extensions.Logging.LogLevel GetLevel(LogLevel level)
        {
            // Any level missing from the table, such as an undefined enum value cast from an int,
            // is logged as Debug.
            return Map.TryGetValue(level, out var nLogLevel) ? nLogLevel : Microsoft.Extensions.Logging.LogLevel.Debug;
        }
    }
}
