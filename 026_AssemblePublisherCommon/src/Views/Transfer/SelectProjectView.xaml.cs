/*
 * User control whose code-behind only loads its XAML-defined content; it adds no event handlers,
 * fields or state.
 */
using System.Windows;
using System.Windows.Controls;
using Assemble.Publisher.Common.ViewModels.Transfer;

namespace Assemble.Publisher.Common.Views.Transfer
{
  /// <summary>
  /// Interaction logic for SelectProjectView.xaml
  /// </summary>
  public partial class SelectProjectView : UserControl
  {
    public SelectProjectView()
    {
      InitializeComponent();
    }
  }
}
