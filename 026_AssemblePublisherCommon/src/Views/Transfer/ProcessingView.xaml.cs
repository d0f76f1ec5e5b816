/*
 * Code-behind for the processing view. It opens an info tip popup while the mouse is over the info
 * image, the help link or the tip itself, and closes it when the mouse leaves the image or the
 * tip. Clicking the help link closes the tip and opens the help page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace Assemble.Publisher.Common.Views.Transfer
{
    public partial class ProcessingView : UserControl
    {
        public ProcessingView()
        {
            InitializeComponent();
        }

        private void ImageInfoTip_MouseEnter(object sender, MouseEventArgs e)
        {
            InfoTip.IsOpen = true;
        }

        private void ImageInfoTip_MouseLeave(object sender, MouseEventArgs e)
        {
            InfoTip.IsOpen = false;
        }

        private void InfoTip_MouseLeave(object sender, MouseEventArgs e)
        {
            InfoTip.IsOpen = false;
        }

        private void HelpLink_MouseEnter(object sender, MouseEventArgs e)
        {
            InfoTip.IsOpen = true;
        }

        private void HelpLink_Click(object sender, RoutedEventArgs e)
        {
            InfoTip.IsOpen = false;
            // Shell execution lets the operating system open the address with its registered
            // handler instead of treating it as a program to run.
            ProcessStartInfo startInfo = new ProcessStartInfo { 
                FileName = "https://help.example/view/ASSEMBLEPRODUCTS/ENU/?guid=Publish_to_Assemble",
                UseShellExecute = true,
                Verb = "open"
            };
            Process.Start(startInfo);
        }

        private void InfoTip_MouseEnter(object sender, MouseEventArgs e)
        {
            InfoTip.IsOpen = true;
        }

    }
}
