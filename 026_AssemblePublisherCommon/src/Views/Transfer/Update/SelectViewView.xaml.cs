using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer.Update
{
  /// <summary>
  /// Interaction logic for SelectViewView.xaml
  /// </summary>
  public partial class SelectViewView : UserControl
  {
    /// <summary>
    /// Pure view; the AssembleViews list binds by name.
    /// </summary>
    public SelectViewView()
    {
      InitializeComponent();
    }
  }
}
