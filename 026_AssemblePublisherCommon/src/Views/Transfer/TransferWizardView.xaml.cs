/*
 * Window that opens the connect button's context menu under the button when the button is clicked,
 * and moves the window when the title bar is dragged with the left mouse button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Assemble.Publisher.Common.Views.Transfer
{
  /// <summary>
  /// Interaction logic for TransferWizardView.xaml
  /// </summary>
  public partial class TransferWizardView : Window
  {
    public TransferWizardView()
    {
      InitializeComponent();
      ConnectMenuButton.Click += ConnectMenuButton_Click;
    }

    private void ConnectMenuButton_Click(object sender, RoutedEventArgs e)
    {
      // If no context menu is set on the button, the click does nothing.
      if (ConnectMenuButton.ContextMenu == null) return;

      // Target and placement are set before IsOpen, so the menu opens anchored below the button
      // rather than at the mouse point.
      ConnectMenuButton.ContextMenu.PlacementTarget = ConnectMenuButton;
      ConnectMenuButton.ContextMenu.Placement = PlacementMode.Bottom;
      ConnectMenuButton.ContextMenu.IsOpen = true;
            
    }

    private void TitleBar_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      // enable window dragging. Default windows chrome is disabled in the xaml
      if (e.ChangedButton == MouseButton.Left)
        DragMove();
    }
  }
}
