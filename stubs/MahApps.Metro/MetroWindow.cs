// Stand-in for MahApps.Metro (not served here): the MetroWindow base class of the UpdateTool's
// windows, under the package's XAML namespace. The apps use only what Window itself offers
// (DragMove, Show, Hide, Close, Closing), so MetroWindow adds nothing to it.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}
