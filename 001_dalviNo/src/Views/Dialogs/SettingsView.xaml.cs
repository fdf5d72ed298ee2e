using System.Windows.Controls;

namespace dalviNo.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the view has no code-behind logic.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
