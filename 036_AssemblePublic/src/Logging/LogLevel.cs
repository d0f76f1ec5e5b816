/*
 * Levels numbered 0 to 6 in order, with Off first and Fatal last.
 */
namespace Assemble.Public.Logging
{
    public enum LogLevel
    {
        Off,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
    }
}
