/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace dalviNo.Views.Dialogs;

public partial class AddOrEditWebRTCServiceView : UserControl
{
    public AddOrEditWebRTCServiceView()
    {
        InitializeComponent();
    }
}
