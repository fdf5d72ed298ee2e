/*
 * Code-behind for a user control whose constructor only runs InitializeComponent, leaving its
 * layout and behavior to XAML.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for StartTeamsMeetingView.xaml
    /// </summary>
    public partial class StartTeamsMeetingView : UserControl
    {
        #region Initialization
        public StartTeamsMeetingView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
