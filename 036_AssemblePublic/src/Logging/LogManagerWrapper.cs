/*
 * Gives static access to one shared LogManagerWrapperImpl, so a core logger getter set through
 * SetCoreLoggerGetter applies to every logger requested afterwards.
 */
using System;
using System.Runtime.CompilerServices;

namespace Assemble.Public.Logging
{
    public static class LogManagerWrapper
    {
        private static readonly LogManagerWrapperImpl _impl = new LogManagerWrapperImpl();

        public static ILogger GetLogger(string name)
        {
            return _impl.GetLogger(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            // Skipping 3 frames passes over GetCallingClass, the impl's GetCurrentClassLogger and
            // this method, which lands on the caller.
            return _impl.GetCurrentClassLogger(3);
        }

        public static void SetCoreLoggerGetter(Func<string, Microsoft.Extensions.Logging.ILogger> cb)
        {
            _impl.SetCoreLoggerGetter(cb);
        }
    }
}
