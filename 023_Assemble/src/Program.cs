/*
 * Sets up console logging, then parses the arguments as either the publish or the info verb and
 * runs the parsed command through the shared ICommand interface. Logging is configured first so
 * that loggers used during execution write to the console. Any exception from a command sets exit
 * code 1 and logs the error plus the joined arguments before the help-text fallback runs.
 */
using CommandLine;
using NLog;
using NLog.Config;
using NLog.Targets;

using Assemble.Publishing;

namespace Assemble
{
    public class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Main(string[] args)
        {
            ConfigureLogging();

            try
            {
                // WithParsed only fires for a successful parse, so an unknown verb or bad option
                // runs no command and leaves the exit code untouched here.
                CommandLine.Parser.Default
                    .ParseArguments<PublishCommand, InfoCommand>(args)
                    .WithParsed<ICommand>(cmd => cmd.Execute());
            }
            catch (System.Exception ex)
            {
                System.Environment.ExitCode = 1;
                Logger.Error(ex, "Error: Command failed");
                Logger.Debug(ex, "ARGS: "+string.Join(" ", args));

                // In the case of error, quit by running the parser with help text
                CommandLine.Parser.Default
                    .ParseArguments<PublishCommand, InfoCommand>(new[]{"publish"});
            }
        }

        private static void ConfigureLogging()
        {
            var config = new LoggingConfiguration();
            var console = new ColoredConsoleTarget()
            {
                Layout = "${time} [${pad:padding=5:inner=${level:uppercase=true}}] ${logger:shortName=true} - ${message}${onexception:${newline}${exception:format=tostring}}"
            };

            config.AddTarget("console", console);
            // The "*" pattern matches every logger name, and the Debug minimum drops Trace
            // messages, such as those written by RevitFile.
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, console));

            LogManager.Configuration = config;

        }
    }
}
