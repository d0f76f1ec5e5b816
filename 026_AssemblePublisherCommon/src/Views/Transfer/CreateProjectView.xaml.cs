/*
 * Code-behind for the create-project transfer view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer
{
    public partial class CreateProjectView : UserControl
    {
        public CreateProjectView()
        {
            InitializeComponent();
        }
    }
}
