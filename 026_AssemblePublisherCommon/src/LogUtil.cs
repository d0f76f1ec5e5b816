using Assemble.Api.Logging;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.LayoutRenderers;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Filters;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Runtime.CompilerServices;

namespace Assemble.Publisher.Common
{
    /// <summary>
    /// Sets the NLog logging. It creates log file names that carry the start date and time, in a subdirectory for each kind of log: logs, sync
    /// </summary>
    public static class LogUtil
    {
        /// <summary>
        /// The log file used by this process.
        /// Note that log rotation is not supported, so a process restart required to rotate.
        /// </summary>
        private static string _generalLogFile;
        private static string _parameterUpdatesLogFile;
        private static string _pluginName;
        /// <summary>
        /// Guards one-time initialisation. Both the check and the set happen under the same lock.
        /// </summary>
        private static readonly Sync<bool> _initialized = new Sync<bool>(false);

        /// <summary>
        /// Only the first call configures logging. Later calls change nothing, even if they pass a
        /// different plugin name or logTarget.
        /// </summary>
        public static void InitializeLogger(string pluginName, string logTarget = null)
        {
            lock (_initialized.SyncRoot)
            {
                if (!_initialized.Value)
                {
                    _pluginName = pluginName;
                    // An empty prefix gives file names of the form "_yyyyMMddHHmmss.log" in the
                    // logs folder.
                    _generalLogFile = GetLogFilename(pluginName, "logs", string.Empty);
                    var fileTarget = new FileTarget
                    {
                        FileName = _generalLogFile,
                        Encoding = Encoding.UTF8
                    };
                    fileTarget.Layout = "${date:format=u} ${pad:padding=4:(${threadId})} ${uppercase:${pad:padding=5:${level}}} ${pad:padding=-30:[${logger:shortName=true}]} ${message}${onexception: EXCEPTION OCCURRED\\:${exception:format=tostring}}";

                    var asyncFileTarget = WrapTarget(fileTarget);

                    _parameterUpdatesLogFile = GetLogFilename(pluginName, "sync", "sync");
                    var syncFileTarget = new FileTarget
                    {
                        FileName = _parameterUpdatesLogFile,
                        Encoding = Encoding.UTF8,

                    };
                    syncFileTarget.Layout = "${longdate} ${message}";
                    var syncAsyncFileTarget = WrapTarget(syncFileTarget);

                    var configuration = new LoggingConfiguration();
                    configuration.AddTarget("file", asyncFileTarget);
                    // The "*" rule also matches the ParameterUpdates logger, so sync messages are
                    // written to the general log as well as the sync log.
                    configuration.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, asyncFileTarget));
                    configuration.LoggingRules.Add(new LoggingRule("ParameterUpdates", NLog.LogLevel.Trace, syncAsyncFileTarget));
                    if (!string.IsNullOrEmpty(logTarget))
                    {
                        var pipeTarget = new PipeTarget(logTarget);

                        configuration.AddTarget("pipe", pipeTarget);
                        // The pipe receives only Debug and higher, while the files also get Trace.
                        configuration.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Debug, pipeTarget));
                    }


                    // This is set before the configuration is applied, so every logged date is
                    // taken from the UTC time source.
                    NLog.Time.TimeSource.Current = new NLog.Time.FastUtcTimeSource();
                    LogManager.Configuration = configuration;

                    var logger = LogManager.GetCurrentClassLogger();
                    logger.Info("Running Plugin Version {0}", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);

                    var gridLogger = LogManager.GetLogger("ParameterUpdates");
                    gridLogger.Info("Running Plugin Version {0}", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);

                    // The flag is set last. If anything above throws, the next call retries the
                    // whole setup.
                    _initialized.Value = true;
                }
            }
        }

        private static AsyncTargetWrapper WrapTarget(Target logTarget)
        {
            // With Block, callers wait when the queue is full instead of having their messages
            // dropped.
            return new AsyncTargetWrapper(logTarget)
            {
                OverflowAction = AsyncTargetWrapperOverflowAction.Block
            };
        }

        /// <summary>
        /// Gets the path for a log file to be used by the current process.
        /// We add the current data and time to ensure log files are generated on process restart.
        /// </summary>
        /// <returns>the full path and filename of the log file</returns>
        private static string GetLogFilename(string pluginName, string subdirectory, string prefix)
        {
            // For example, plugin "Revit" gives a path like %LOCALAPPDATA%\Assemble\Revit
            // Plugin\sync\sync_20240101120000.log.
            var homePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // The timestamp has a resolution of one second, so two calls within the same second
            // produce the same file name.
            var logfile = String.Format(
                @"Assemble\{1} Plugin\{2}\{3}_{0}.log",
                DateTime.Now.ToString("yyyyMMddHHmmss"),
                pluginName,
                subdirectory,
                prefix);
            return Path.Combine(homePath, logfile);
        }

        /// <summary>
        /// The path of the current parameter updates log file.
        /// </summary>
        public static string ParameterUpdatesLogFile
        {
            get
            {
                return _parameterUpdatesLogFile;
            }
        }

        /// <summary>
        /// Creates a new parameter updates log file, because the current one may stay locked during sync.
        /// </summary>
        public static void CreateNewUpdateLogFile()
        {
            // Replaces the whole logging configuration. The pipe target added in InitializeLogger
            // is not carried over, and the general log keeps its file name while using a shorter
            // layout.
            _parameterUpdatesLogFile = GetLogFilename(_pluginName, "sync", "sync");
            var fileTarget = new FileTarget();
            fileTarget.FileName = _generalLogFile;
            fileTarget.Encoding = Encoding.UTF8;
            fileTarget.Layout = "${longdate} ${uppercase:${level}} ${message}";
            var asyncFileTarget = WrapTarget(fileTarget);

            var parameterFileTarget = new FileTarget();
            parameterFileTarget.FileName = _parameterUpdatesLogFile;
            parameterFileTarget.Encoding = Encoding.UTF8;
            parameterFileTarget.Layout = "${longdate} ${message}";
            var asyncParameterFileTarget = WrapTarget(parameterFileTarget);

            var configuration = new LoggingConfiguration();
            configuration.AddTarget("file", asyncFileTarget);
            configuration.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, asyncFileTarget));
            configuration.LoggingRules.Add(new LoggingRule("ParameterUpdates", NLog.LogLevel.Trace, asyncParameterFileTarget));
            LogManager.Configuration = configuration;
        }
    }
}
