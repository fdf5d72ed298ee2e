using dalviNo.Interfaces;
using dalviNo.Models;

namespace dalviNo.Services
{
    /// <summary>
    /// The main window reports its size here; each change is passed on to the observers.
    /// </summary>
    public class MainWindowSizeMonitoringService : Subject, IMainWindowSizeMonitoringService
    {
        private double m_currentWidth;
        public double CurrentWidth
        {
            get => m_currentWidth;
            set
            {
                if (SetProperty(ref m_currentWidth, value))
                {
                    Notify();
                }
            }
        }

        private double m_currentHeight;
        public double CurrentHeight
        {
            get => m_currentHeight;
            set
            {
                if (SetProperty(ref m_currentHeight, value))
                {
                    Notify();
                }
            }
        }
    }
}
