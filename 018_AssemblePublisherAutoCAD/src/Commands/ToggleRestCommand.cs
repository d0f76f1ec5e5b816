/*
 * A command deriving from BaseCommand whose construction and execution do nothing.
 */
using Assemble.Publisher.Common.Commands;

namespace Assemble.Publisher.AutoCAD.Commands
{
    public class ToggleRestCommand : BaseCommand
    {
        public ToggleRestCommand()
        {
        }

        /// <summary>
        /// Accepts any parameter, including null, and returns with no effect.
        /// </summary>
        public override void Execute(object parameter)
        {
        }
    }
}
