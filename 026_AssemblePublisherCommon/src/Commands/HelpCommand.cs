using System.Diagnostics;

namespace Assemble.Publisher.Common.Commands
{
    /// <summary>
    /// Opens the publishing help page in the default browser.
    /// </summary>
    public class HelpCommand : BaseCommand
    {
        public override void Execute(object parameter)
        {
            Process.Start(new ProcessStartInfo(WebMedia.UrlPrimaryWebHelp.ToString()) { UseShellExecute = true, Verb = "open" });
        }
    }
}
