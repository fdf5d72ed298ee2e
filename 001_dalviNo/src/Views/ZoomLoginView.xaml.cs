using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaktionslogik für ZoomLoginView.xaml
    /// </summary>
    public partial class ZoomLoginView : UserControl
    {
        /// <summary>
        /// Code-behind for a WPF user control whose constructor only loads its XAML markup.
        /// </summary>
        public ZoomLoginView()
        {
            InitializeComponent();
        }
    }
}
