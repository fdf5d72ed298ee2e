using System;
using System.Windows.Input;
using NLog;
using dalviNo.Common.Threading;
using dalviNo.Interfaces;
using dalviNo.Models.Communication;

namespace dalviNo.Models
{
    /// <summary>
    /// Runs a view's update function every interval on a SynchronousTimer, so runs never overlap.
    /// When the update throws, or after maxCycles runs (0 runs endless), the polling ends by
    /// itself: it stops, calls the owner's cleanup function and executes the result command with
    /// Err_Application or OK. While the system sleeps a running polling is stopped through the
    /// owner's cleanup function and restarted through its start function when the system resumes.
    /// </summary>
    public class Polling : IPolling, IObserver
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly string m_logSource;
        private readonly Action m_startFct;
        private readonly Action m_cleanupFct;
        private readonly Device m_device;
        private readonly ICommand m_resultCommand;
        private readonly Action m_updateFct;
        private readonly TimeSpan m_interval;
        private readonly int m_maxCycles;
        private readonly object m_lockObj = new object();
        private readonly IPowerModeMonitoringService m_powerModeMonitoringService;
        private bool m_restartOnResume;

        private SynchronousTimer m_timer;
        private int m_cycles;

        /// <param name="startFct">The owner's start function (it calls Start), called when the system resumes</param>
        /// <param name="cleanupFct">The owner's stop function, called when the polling ends by itself or the system suspends</param>
        /// <param name="resultCommand">Executed with the CommResults the polling ended with; may be null</param>
        /// <param name="updateFct">The update function run on every cycle</param>
        public Polling(string logSource, Action startFct, Action cleanupFct, Device device, ICommand resultCommand,
                       Action updateFct, TimeSpan interval, int maxCycles = 0)
        {
            this.m_logSource = logSource;
            this.m_startFct = startFct;
            this.m_cleanupFct = cleanupFct;
            this.m_device = device;
            this.m_resultCommand = resultCommand;
            this.m_updateFct = updateFct;
            this.m_interval = interval;
            this.m_maxCycles = maxCycles;
            m_powerModeMonitoringService = (System.Windows.Application.Current as Prism.Unity.PrismApplication)?.Container?.Resolve(typeof(IPowerModeMonitoringService)) as IPowerModeMonitoringService;
        }

        public bool IsEnabled => m_timer?.IsEnabled ?? false;

        /// <summary>
        /// dueTimeMs 0 runs the first cycle at once; null waits one interval. A running polling is
        /// restarted and counts its cycles anew.
        /// </summary>
        public void Start(int? dueTimeMs = null)
        {
            lock (m_lockObj)
            {
                m_timer?.Stop();
                m_cycles = 0;
                m_timer = new SynchronousTimer(Cycle, m_interval);
                m_timer.Start(dueTimeMs);
            }
            m_powerModeMonitoringService?.Attach(this);
        }

        public void Stop()
        {
            lock (m_lockObj)
            {
                m_timer?.Stop();
                m_timer = null;
            }
            // A polling stopped for the system's sleep stays attached to be restarted on resume.
            if (!m_restartOnResume)
            {
                m_powerModeMonitoringService?.Detach(this);
            }
        }

        /// <summary>
        /// The power mode service reports suspend and resume.
        /// </summary>
        public void Update(ISubject sender)
        {
            if (sender is not IPowerModeMonitoringService powerMode)
            {
                return;
            }

            if (powerMode.IsSuspended)
            {
                if (IsEnabled)
                {
                    m_restartOnResume = true;
                    m_cleanupFct?.Invoke();
                }
            }
            else if (m_restartOnResume)
            {
                m_restartOnResume = false;
                m_powerModeMonitoringService.Detach(this);
                m_startFct?.Invoke();
            }
        }

        private void Cycle()
        {
            try
            {
                m_updateFct?.Invoke();
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{m_logSource}.Polling{(m_device != null ? $"({m_device.Address})" : string.Empty)}: Update failed -> Stop");
                End(CommResults.Err_Application);
                return;
            }

            if (m_maxCycles > 0 && ++m_cycles >= m_maxCycles)
            {
                End(CommResults.OK);
            }
        }

        private void End(CommResults result)
        {
            Stop();
            m_cleanupFct?.Invoke();
            if (m_resultCommand != null && m_resultCommand.CanExecute(result))
            {
                m_resultCommand.Execute(result);
            }
        }
    }
}
