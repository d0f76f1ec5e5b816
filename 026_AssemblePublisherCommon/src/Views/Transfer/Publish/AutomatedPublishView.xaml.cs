/*
 * Window that takes keyboard focus once its XAML is loaded, and again whenever its
 * binding-transfer handler fires.
 */
using System.Windows;
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer.Publish
{
  /// <summary>
  /// Interaction logic for AutomatedPublishView.xaml
  /// </summary>
  public partial class AutomatedPublishView : Window
  {
    public AutomatedPublishView()
    {
      InitializeComponent();
      Focus();
    }

    /// <summary>
    /// Each binding transfer wired to this handler pulls focus back to the window.
    /// </summary>
    private void Progress_Updated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
      Focus();
    }
  }
}
