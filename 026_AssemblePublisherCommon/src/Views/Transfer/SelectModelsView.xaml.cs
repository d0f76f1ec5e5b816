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
  /// Interaction logic for SelectModelsView.xaml
  /// </summary>
  public partial class SelectModelsView : UserControl
  {
    public SelectModelsView()
    {
      InitializeComponent();
    }
  }
}
