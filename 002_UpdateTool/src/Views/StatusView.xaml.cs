/*
 * Code-behind for a MahApps Metro status window: it loads its XAML and, on a left-button press,
 * lets the user drag the window around.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MahApps.Metro.Controls;

namespace UpdateTool.Views
{
    /// <summary>
    /// Interaction logic for StatusView.xaml
    /// </summary>
    public partial class StatusView : MetroWindow
    {
        public StatusView()
        {
            InitializeComponent();
        }
        private void MetroWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
    }
}
