/*
 * Settings user control whose code-behind only loads its XAML via InitializeComponent and adds no
 * logic of its own.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for DriversSettingsView.xaml
    /// </summary>
    public partial class DriversSettingsView : UserControl
    {
        #region Initialization
        public DriversSettingsView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
