/*
 * Backs a Popup defined in XAML; the constructor only calls InitializeComponent, and nothing else
 * is added in code.
 */
using System.Windows.Controls.Primitives;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for CameraControlPopup.xaml
    /// </summary>
    public partial class CameraControlPopup : Popup
    {
        #region Initialization
        public CameraControlPopup()
        {
            InitializeComponent();
        }
        #endregion
    }
}
