/*
 * Code-behind for the project transfer view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer
{
    public partial class ProjectView : UserControl
    {
        public ProjectView()
        {
            InitializeComponent();
        }
    }
}
