/*
 * Registers an "info" command-line verb whose execution only logs that the command is not
 * implemented.
 */
using CommandLine;
using NLog;

namespace Assemble
{
    [Verb("info", HelpText = "Retrieve information from Assemble")]
    public class InfoCommand : ICommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void Execute()
        {
            Logger.Info("This command is not implemented.");
        }
    }
}
