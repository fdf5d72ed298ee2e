using System.Windows.Input;
using System.Windows.Media;

namespace dalviNo.Models
{
    /// <summary>
    /// One entry of a navigation list (e.g. the meeting services of the web conference page): its
    /// icon, text and group, a lock shown while the service needs a sign-in, and the command that
    /// opens its page.
    /// </summary>
    public class NavigationEntry
    {
        public ImageSource IconSource { get; set; }
        public string Text { get; set; }
        public string GroupName { get; set; }
        public bool ShowLock { get; set; }
        public ICommand ClickCommand { get; set; }
    }
}
