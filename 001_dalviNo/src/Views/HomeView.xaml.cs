using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        #region Initialization
        public HomeView()
        {
            // This loads the XAML-defined layout for the home view.
            InitializeComponent();
        }
        #endregion
    }
}
