/*
 * Chooses a logger backend on each request. Until a core logger getter is set, loggers wrap NLog;
 * afterwards they are CoreLogger instances over that getter. Loggers already handed out keep the
 * backend they were built with.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using NLog;

namespace Assemble.Public.Logging
{
    public class LogManagerWrapperImpl
    {
        private Func<string, Microsoft.Extensions.Logging.ILogger> _getCoreLogger;

        public void SetCoreLoggerGetter(Func<string, Microsoft.Extensions.Logging.ILogger> getCoreLogger)
        {
            _getCoreLogger = getCoreLogger;
        }

        public ILogger GetLogger(string name)
        {
            if (_getCoreLogger == null)
            {
                return new NLogLogger(NLog.LogManager.GetLogger(name));
            }

            return new CoreLogger(name, _getCoreLogger);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILogger GetCurrentClassLogger(int skipFrames = 2)
        {
            // With the default of 2, frame 0 is GetCallingClass and frame 1 is this method, so
            // frame 2 is the caller whose class names the logger.
            return GetLogger(GetCallingClass(skipFrames));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallingClass(int skipFrames = 2)
        {
            var stackTrace = new StackTrace();
            var callingFrame = stackTrace.GetFrame(skipFrames);
            // A frame past the end of the stack, or one with no method or declaring type, gives
            // the name "(default)".
            return callingFrame?.GetMethod()?.DeclaringType?.FullName ?? "(default)";
        }
    }
}
