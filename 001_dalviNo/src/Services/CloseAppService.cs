using System.ComponentModel;
using dalviNo.Interfaces;
using dalviNo.Models;

namespace dalviNo.Services
{
    /// <summary>
    /// The close protocol of the main window: a page with work in progress sets IsAppBusy; the
    /// window, asked to close, sets EventArgs to its closing event arguments, which tells the
    /// observers, and they finish their work, clear IsAppBusy and close the main window again.
    /// </summary>
    public class CloseAppService : Subject, ICloseAppService
    {
        private bool m_isAppBusy;
        public bool IsAppBusy
        {
            get => m_isAppBusy;
            set => SetProperty(ref m_isAppBusy, value);
        }

        private CancelEventArgs? m_eventArgs;
        /// <summary>
        /// A new close request (not null) is passed on to the observers.
        /// </summary>
        public CancelEventArgs? EventArgs
        {
            get => m_eventArgs;
            set
            {
                if (SetProperty(ref m_eventArgs, value) && value != null)
                {
                    Notify();
                }
            }
        }
    }
}
