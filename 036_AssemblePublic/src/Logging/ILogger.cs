/*
 * Logging contract for a named logger with three Log overloads: one takes an exception, one a
 * message with params arguments, and one both.
 */
using System;

namespace Assemble.Public.Logging
{
    public interface ILogger
    {
        string Name { get; }
        void Log(LogLevel level, Exception exception);
        void Log(LogLevel level, string message, params object[] args);
        void Log(LogLevel level, Exception exception, string message, params object[] args);
    }
}
