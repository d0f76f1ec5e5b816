/*
 * User control that opens clicked hyperlinks through the operating system shell, and on Enter in a
 * combo box copies the combo's typed text into the SelectServerViewModel's SelectedServerText.
 */
using Assemble.Publisher.Common.ViewModels.Transfer;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Assemble.Publisher.Common.Views.Transfer
{
  /// <summary>
  /// Interaction logic for SelectServerView.xaml
  /// </summary>
  public partial class SelectServerView : UserControl
  {
    public SelectServerView()
    {
      InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      try
      {
        // The shell, not this process, opens the URI; any exception from Process.Start is
        // swallowed and the event stays unhandled.
        var startInfo = new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
          WorkingDirectory = Assembly.GetExecutingAssembly().Location,
          UseShellExecute = true
        };


        Process.Start(startInfo);
        e.Handled = true;
      }
      catch (Exception ex)
      {
      }
    }

    private SelectServerViewModel ViewModel => DataContext as SelectServerViewModel;

    private void Servers_OnKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        // Senders that are not combo boxes, or whose DataContext is not a SelectServerViewModel,
        // are ignored; the sender's own DataContext is used rather than ViewModel.
        var comboBox = sender as ComboBox;

        if (comboBox != null && comboBox.DataContext is SelectServerViewModel viewModel)
        {
          viewModel.SelectedServerText = comboBox.Text;
        }
      }
    }
  }
}
