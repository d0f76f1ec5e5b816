/*
 * Starts an action on a task factory, catching any exception and logging it as a warning to the
 * supplied logger or this class's own.
 */
using NLog;
using System;
using System.Threading.Tasks;

namespace Assemble.Publisher.Common
{
    public static class TaskExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static Task RunSafe(this TaskFactory factory, Action action, Logger logger = null)
        {
            return factory.StartNew(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The returned task completes normally even when the action threw.
                    logger ??= Logger;
                    logger.Warn(ex, "Error executing action");
                }
            });
        }
    }
}
