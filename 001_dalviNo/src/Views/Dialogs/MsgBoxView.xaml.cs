/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace dalviNo.Views.Dialogs
{
    /// <summary>
    /// Interaktionslogik für MsgBoxView.xaml
    /// </summary>
    public partial class MsgBoxView : UserControl
    {
        public MsgBoxView()
        {
            // Builds the XAML-declared elements.
            InitializeComponent();
        }
    }
}
