/*
 * Code-behind for a WPF user control that adds nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace dalviNo.Views.Dialogs
{
    /// <summary>
    /// Interaktionslogik für InviteParticipantsView.xaml
    /// </summary>
    public partial class InviteParticipantsView : UserControl
    {
        public InviteParticipantsView()
        {
            // Builds the elements declared in the paired XAML file.
            InitializeComponent();
        }
    }
}
