using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer.Publish
{
  /// <summary>
  /// Interaction logic for SpecifyRevisionView.xaml
  /// </summary>
  public partial class SpecifyRevisionView : UserControl
  {
    /// <summary>
    /// Pure view; the fields bind by name to the view model.
    /// </summary>
    public SpecifyRevisionView()
    {
      InitializeComponent();
    }
  }
}
