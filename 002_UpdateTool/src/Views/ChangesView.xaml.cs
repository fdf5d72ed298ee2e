using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MahApps.Metro.Controls;

namespace UpdateTool.Views
{
    /// <summary>
    /// Interaction logic for ChangesView.xaml
    /// </summary>
    public partial class ChangesView : MetroWindow
    {
        public ChangesView()
        {
            InitializeComponent();
        }
        private void MetroWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is allowed only while the left button is down, so other buttons are ignored
            // rather than moving the window.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
    }
}
