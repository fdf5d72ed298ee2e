/*
 * Code-behind for a Popup whose constructor only loads its XAML markup, so any content or behavior
 * comes from that markup.
 */
using System.Windows.Controls.Primitives;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for AudioControlPopup.xaml
    /// </summary>
    public partial class AudioControlPopup : Popup
    {
        #region Initialization
        public AudioControlPopup()
        {
            InitializeComponent();
        }
        #endregion
    }
}
