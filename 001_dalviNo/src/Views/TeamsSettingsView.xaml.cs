using System.Windows.Controls;

namespace dalviNo.Views;

/// <summary>
/// Interaktionslogik für TeamsSettingsView.xaml
/// </summary>
public partial class TeamsSettingsView : UserControl
{
    /// <summary>
    /// Only loads the XAML layout; this view has no code-behind logic.
    /// </summary>
    public TeamsSettingsView()
    {
        InitializeComponent();
    }
}
