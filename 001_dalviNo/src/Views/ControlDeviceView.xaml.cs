/*
 * Loads a user control's XAML layout in its constructor and defines nothing else, so any behavior
 * must come from the markup.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for ControlDeviceView.xaml
    /// </summary>
    public partial class ControlDeviceView : UserControl
    {
        #region Initialization
        public ControlDeviceView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
