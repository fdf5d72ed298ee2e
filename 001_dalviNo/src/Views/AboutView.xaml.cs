/*
 * Code-behind that only loads the control's XAML layout through InitializeComponent, with no state
 * or behavior of its own.
 */
using System.Windows.Controls;

namespace dalviNo.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        #region Initialization
        public AboutView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
