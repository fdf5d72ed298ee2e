/*
 * Code-behind for a WPF user control that adds nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace dalviNo.Views.Dialogs
{
    /// <summary>
    /// Interaktionslogik für CloseMelnotroWindowView.xaml
    /// </summary>
    public partial class CloseMelnotroWindowView : UserControl
    {
        public CloseMelnotroWindowView()
        {
            // Builds the elements declared in the paired XAML file.
            InitializeComponent();
        }
    }
}
