/*
 * Code-behind for a settings user control that does nothing beyond loading its XAML layout in the
 * constructor.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for GeneralSettingsView.xaml
    /// </summary>
    public partial class GeneralSettingsView : UserControl
    {
        #region Initialization
        public GeneralSettingsView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
