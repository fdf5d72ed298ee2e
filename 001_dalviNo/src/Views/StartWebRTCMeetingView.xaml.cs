/*
 * User control code-behind that only loads its XAML through InitializeComponent and keeps no state
 * or handlers.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for StartWebRTCMeetingView.xaml
    /// </summary>
    public partial class StartWebRTCMeetingView : UserControl
    {
        #region Initialization
        public StartWebRTCMeetingView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
