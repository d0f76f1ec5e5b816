using System.Diagnostics;
using System.Windows;

namespace Assemble.Publisher.Common.Commands
{
    /// <summary>
    /// Shows the product name and the version of the publisher.
    /// </summary>
    public class AboutCommand : BaseCommand
    {
        public override void Execute(object parameter)
        {
            var version = FileVersionInfo.GetVersionInfo(typeof(AboutCommand).Assembly.Location);
            MessageBox.Show($"{version.ProductName}\nVersion {version.FileVersion}", "About Assemble", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
