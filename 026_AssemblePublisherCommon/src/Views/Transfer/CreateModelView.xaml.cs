/*
 * Code-behind for the create-model transfer view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer
{
    public partial class CreateModelView : UserControl
    {
        public CreateModelView()
        {
            InitializeComponent();
        }
    }
}
