/*
 * Loads a user control's XAML in its constructor; no other code-behind logic, fields or event
 * handlers are defined.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for StartZoomMeetingView.xaml
    /// </summary>
    public partial class StartZoomMeetingView : UserControl
    {
        #region Initialization
        public StartZoomMeetingView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
