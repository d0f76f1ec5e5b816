using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer
{
  
  /// <summary>
  /// Interaction logic for SelectSheetsView.xaml
  /// </summary>
  public partial class SelectSheetsView : UserControl
  {
    /// <summary>
    /// Pure view; all state lives in the view model.
    /// </summary>
    public SelectSheetsView()
    {
      InitializeComponent();
    }
  }
}
