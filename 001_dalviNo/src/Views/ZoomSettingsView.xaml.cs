/*
 * Code-behind for a WPF user control that adds nothing beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using dalviNo.ViewModels;

namespace dalviNo.Views;

/// <summary>
/// Interaktionslogik für ZoomSettingsView.xaml
/// </summary>
public partial class ZoomSettingsView : UserControl
{
    public ZoomSettingsView()
    {
        // Builds the elements declared in the paired XAML file.
        InitializeComponent();
    }
}
