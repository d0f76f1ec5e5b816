/*
 * Code-behind for the prompt view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views
{
    public partial class PromptView : UserControl
    {
        public PromptView()
        {
            InitializeComponent();
        }
    }
}
