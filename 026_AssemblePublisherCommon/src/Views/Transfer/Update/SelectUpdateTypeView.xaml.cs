/*
 * User control whose code-behind only loads its XAML-defined content; it adds no event handlers,
 * fields or state.
 */
using Assemble.Publisher.Common.ViewModels.Transfer.Update;
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer.Update
{
  /// <summary>
  /// Interaction logic for SelectUpdateTypeView.xaml
  /// </summary>
  public partial class SelectUpdateTypeView : UserControl
  {
    public SelectUpdateTypeView()
    {
      InitializeComponent();
    }
  }
}
