/*
 * User control code-behind limited to InitializeComponent, so its layout and any behavior are
 * defined entirely in XAML.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for GenericMeetingRoomView.xaml
    /// </summary>
    public partial class GenericMeetingRoomView : UserControl
    {
        #region Initialization
        public GenericMeetingRoomView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
