/*
 * Code-behind for a WPF user control whose constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using dalviNo.ViewModels;

namespace dalviNo.Views
{
    public partial class WebconferenceView : UserControl
    {
        public WebconferenceView()
        {
            InitializeComponent();
        }
    }
}
