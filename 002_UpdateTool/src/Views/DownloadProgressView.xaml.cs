/*
 * Code-behind for a MahApps Metro window that only loads its XAML and lets the user move it by
 * dragging.
 */
using MahApps.Metro.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UpdateTool.Views
{
    /// <summary>
    /// Interaction logic for DownloadProgressView.xaml
    /// </summary>
    public partial class DownloadProgressView : MetroWindow
    {
        public DownloadProgressView()
        {
            InitializeComponent();
        }
        private void MetroWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, hence this check.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
    }
}
