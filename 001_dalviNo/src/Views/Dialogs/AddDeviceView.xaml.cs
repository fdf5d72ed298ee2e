using System.Windows.Controls;

namespace dalviNo.Views.Dialogs;

/// <summary>
/// Interaktionslogik für AddDeviceView.xaml
/// </summary>
public partial class AddDeviceView : UserControl
{
    /// <summary>
    /// Only loads the XAML layout; this dialog has no code-behind logic.
    /// </summary>
    public AddDeviceView()
    {
        InitializeComponent();
    }
}
