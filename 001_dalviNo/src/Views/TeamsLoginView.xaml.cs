/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    public partial class TeamsLoginView : UserControl
    {
        public TeamsLoginView()
        {
            InitializeComponent();
        }
    }
}
