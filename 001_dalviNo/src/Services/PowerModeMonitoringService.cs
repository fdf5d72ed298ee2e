using System;
using System.Windows.Interop;
using NLog;
using dalviNo.Interfaces;
using dalviNo.Models;

namespace dalviNo.Services
{
    /// <summary>
    /// Watches the power broadcasts Windows sends to the given window and tells the observers when
    /// the system suspends (IsSuspended true) and resumes (false).
    /// </summary>
    public class PowerModeMonitoringService : Subject, IPowerModeMonitoringService
    {
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_APMSUSPEND = 0x0004;
        private const int PBT_APMRESUMESUSPEND = 0x0007;
        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private HwndSource? m_hwndSource;

        private bool m_isSuspended;
        public bool IsSuspended
        {
            get => m_isSuspended;
            set
            {
                if (SetProperty(ref m_isSuspended, value))
                {
                    Notify();
                }
            }
        }

        public void Start(IntPtr hwnd)
        {
            Stop();

            m_hwndSource = HwndSource.FromHwnd(hwnd);
            if (m_hwndSource == null)
            {
                m_logger.Error($"{nameof(PowerModeMonitoringService)}.{nameof(Start)}: No window for handle {hwnd}");
                return;
            }
            m_hwndSource.AddHook(WndProc);
        }

        public void Stop()
        {
            m_hwndSource?.RemoveHook(WndProc);
            m_hwndSource = null;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_POWERBROADCAST)
            {
                switch (wParam.ToInt32())
                {
                    case PBT_APMSUSPEND:
                        m_logger.Info($"{nameof(PowerModeMonitoringService)}: System suspends");
                        IsSuspended = true;
                        break;
                    case PBT_APMRESUMESUSPEND:
                    case PBT_APMRESUMEAUTOMATIC:
                        m_logger.Info($"{nameof(PowerModeMonitoringService)}: System resumed");
                        IsSuspended = false;
                        break;
                }
            }
            return IntPtr.Zero;
        }
    }
}
