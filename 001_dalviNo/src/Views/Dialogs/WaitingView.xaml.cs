using System.Windows.Controls;

namespace dalviNo.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for WaitingView.xaml
    /// </summary>
    public partial class WaitingView : UserControl
    {
        /// <summary>
        /// Only loads the XAML.
        /// </summary>
        public WaitingView()
        {
            InitializeComponent();
        }
    }
}
