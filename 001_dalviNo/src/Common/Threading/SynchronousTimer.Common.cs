/*
 * Wraps System.Threading.Timer so its callback never overlaps itself. Each tick stops the timer,
 * runs the delegate, then restarts the full interval, so the period runs from the end of one run
 * to the start of the next. Stop disposes the timer but keeps the delegate, so Start can be called
 * again; Dispose clears both. Exceptions from the delegate are logged and swallowed.
 */
using System;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace dalviNo.Common.Threading
{
    public class SynchronousTimer : IDisposable
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly TimeSpan m_timeSpan;
        private readonly object[] m_args;
        private readonly object m_locker = new object();

        private Timer m_timer;
        private Delegate m_timerCallBack;

        public bool IsEnabled { get; private set; }

        public SynchronousTimer(Action timerCallBack, TimeSpan timeSpan, object[] args = null)
        {
            m_timerCallBack = timerCallBack;
            m_timeSpan = timeSpan;
            m_args = args;
        }

        public void Start(int? dueTimeMs = null, bool firstCallbackOnSameThread = false)
        {
            IsEnabled = true;

            // A null dueTimeMs compares unequal to 0 and falls to the next branch. With 0, the
            // timer is created idle and the first run is made by hand; that run's finally starts
            // the periodic schedule. With a 5 s span, later runs start about 5 s after each run
            // ends.
            if (dueTimeMs == 0)
            {
                m_timer = new Timer(Callback, null, Timeout.Infinite, Timeout.Infinite);

                if (firstCallbackOnSameThread)
                {
                    Callback(null);
                }
                else
                {
                    Task.Run(() => Callback(null));
                }
            }
            else if (dueTimeMs is null)
            {
                m_timer = new Timer(Callback, null, m_timeSpan, m_timeSpan);
            }
            else
            {
                m_timer = new Timer(Callback, null, new TimeSpan(0, 0, 0, 0, (int)dueTimeMs), m_timeSpan);
            }
        }

        public void Stop()
        {
            var timerCallBack = m_timerCallBack;
            Dispose();
            m_timerCallBack = timerCallBack;
        }

        public void Dispose()
        {
            if (m_timer != null)
            {
                m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                IsEnabled = false;

                m_timer.Dispose();
                m_timer = null;

                m_timerCallBack = null;
            }
            
            GC.SuppressFinalize(this);
        }

        private void Callback(object state)
        {
            if (!IsEnabled) return;
            bool lockTaken = false;

            try
            {
                // TryEnter without a timeout returns at once, so a tick that fires while another
                // run holds the lock is skipped instead of queued.
                Monitor.TryEnter(m_locker, ref lockTaken);
                if (!lockTaken) return;
                m_timer?.Change(Timeout.Infinite, Timeout.Infinite);

                m_timerCallBack?.DynamicInvoke(m_args);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, "SynchronousTimer.Callback: Exception occurred");
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(m_locker);
                    try
                    {
                        // Restarts the full interval after each run. If another thread disposed
                        // the timer in between, Change throws ObjectDisposedException, which the
                        // empty catch drops.
                        m_timer?.Change(m_timeSpan, m_timeSpan);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
