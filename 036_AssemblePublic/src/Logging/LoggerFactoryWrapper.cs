using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Assemble.Public.Logging
{
    public static class LoggerFactoryWrapper
    {
        /// <summary>
        /// Until the host assigns a factory, every logger created here discards its output.
        /// </summary>
        public static ILoggerFactory LoggerFactory { get; set; } = new NullLoggerFactory();

        public static Microsoft.Extensions.Logging.ILogger CreateLogger<T>()
        {
            return LoggerFactory.CreateLogger<T>();
        }

        public static Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            return LoggerFactory.CreateLogger(categoryName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Microsoft.Extensions.Logging.ILogger? GetCurrentClassLogger()
        {
            return LoggerFactory.CreateLogger(GetCallingClass());
        }

        /// <summary>
        /// Frame 0 is this method and frame 1 is GetCurrentClassLogger, so frame 2 is its caller.
        /// Both methods are kept from inlining so the frames do not shift.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetCallingClass(int skipFrames = 2)
        {
            var stackTrace = new StackTrace();
            var callingFrame = stackTrace.GetFrame(skipFrames);
            // Falls back to "(default)" when the frame or declaring type cannot be resolved.
            return callingFrame?.GetMethod()?.DeclaringType?.FullName ?? "(default)";
        }
    }
}
