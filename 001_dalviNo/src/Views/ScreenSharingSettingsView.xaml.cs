/*
 * Loads the XAML for a settings user control and adds no fields, handlers or other code-behind
 * logic.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for ScreenSharingSettingsView.xaml
    /// </summary>
    public partial class ScreenSharingSettingsView : UserControl
    {
        #region Initialization
        public ScreenSharingSettingsView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
