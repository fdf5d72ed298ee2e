/*
 * Loads a user control's XAML and gives keyboard focus to its stackpanel once the control has been
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for ControlMeetingView.xaml
    /// </summary>
    public partial class ControlMeetingView : UserControl
    {
        #region Initialization
        public ControlMeetingView()
        {
            InitializeComponent();
            Loaded += ControlMeetingView_Loaded;
        }
        #endregion

        #region Events
        private void ControlMeetingView_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs on Loaded rather than in the constructor because an element that is not
            // yet in a visual tree cannot take focus.
            stackpanel.Focus();
        }
        #endregion
    }
}
