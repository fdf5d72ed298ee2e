using System.Windows;
using Prism.Services.Dialogs;

namespace dalviNo.Windows
{
    /// <summary>
    /// The window every Prism dialog opens in (PageUris.Register): its content is the dialog view,
    /// its DataContext the view model. The dialog views take the main window's size, so the
    /// dialog lies over the main window.
    /// </summary>
    public partial class DialogWindow : Window, IDialogWindow
    {
        public DialogWindow()
        {
            InitializeComponent();
        }

        public IDialogResult Result { get; set; }
    }
}
