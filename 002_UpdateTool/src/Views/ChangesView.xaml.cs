using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MahApps.Metro.Controls;
using UpdateTool.ViewModels;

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
            // the changes go into the document once it is shown; closing the window ends the tool
            Loaded += (_, _) => ((ChangesViewModel)DataContext).FlowDocumentLoadedCommand.Execute(RichTextBox.Document);
            Closing += (_, _) => ((ChangesViewModel)DataContext).ClosingCommand.Execute(null);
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
