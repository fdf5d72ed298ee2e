/*
 * User control code-behind whose sole work is loading its XAML through InitializeComponent; it
 * keeps no fields or handlers.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for ControlDeviceMeetingView.xaml
    /// </summary>
    public partial class ControlDeviceMeetingView : UserControl
    {
        #region Initialization
        public ControlDeviceMeetingView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
