/*
 * Runs a worker thread that waits on an auto-reset event the driver signals through
 * RoomAudioIOControls, and rereads a shared CommonDataDesc from driver memory after each wait.
 * When signalled with WaitingForHost set, it raises OnDriverRequest and then acknowledges with
 * Notify. On every pass, signalled or timed out, it raises OnStreamInterval while the stream state
 * is KSSTATE_RUN. Handlers run on the worker thread, and Start and Stop switch the loop under the
 * instance lock.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Vanara.PInvoke;
using static dalviNo.Models.CameraBack.RoomAudioTypes;

namespace dalviNo.Models.CameraBack
{
    internal class RoomAudioEventLoop
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly RoomAudioIOControls m_ioControls;
        private readonly IntPtr m_commonDataAddress;
        private readonly Kernel32.SafeEventHandle m_eventHandle;
        private Thread m_workerThread;
        private bool m_running;

        public event EventHandler<CommonDataDesc> OnDriverRequest;
        public event EventHandler<CommonDataDesc> OnStreamInterval;

        public RoomAudioEventLoop(RoomAudioIOControls ioControls) 
        {
            m_ioControls = ioControls;

            m_commonDataAddress = m_ioControls.GetCommonDataAddress();
            // Auto-reset and initially unsignalled. Its handle is passed to the driver so the
            // driver can wake the worker.
            m_eventHandle = Kernel32.CreateEvent(null, false, false, null);
            if (m_eventHandle.IsInvalid)
            {
                throw new Exception("Failed to create event");
            }

            m_ioControls.SetNotificationEvent(m_eventHandle.DangerousGetHandle());
        }

        private CommonDataDesc ReadCommonData()
        {
            return (CommonDataDesc)Marshal.PtrToStructure(m_commonDataAddress, typeof(CommonDataDesc));
        }

        private void Worker() 
        {
            var funcLocName = $"{nameof(RoomAudioEventLoop)}.Worker";

            uint taskIndex = 0;

            m_logger.Info(funcLocName + ": Started");
            
            // Registers the thread with MMCSS under the "Pro Audio" task and then requests 1 ms
            // timer resolution, so the short waits below are kept closely.
            var taskHandle = Avrt.AvSetMmThreadCharacteristics("Pro Audio", ref taskIndex);
            if (taskHandle == IntPtr.Zero)
                throw new Exception($"Failed to set thread characteristics (Error code: {Marshal.GetLastWin32Error()}");

            WinMm.timeBeginPeriod(1);

            var commonData = ReadCommonData();
            while (m_running)
            {
                // Before Timeout Calculation 
                var bufferSizeInMillis = commonData.Drv.SI.BufferFrames > 0 
                    ? (int)(commonData.Drv.SI.BufferFrames * 1000 + (commonData.Drv.SI.Fmt.nSamplesPerSec / 2))/ commonData.Drv.SI.Fmt.nSamplesPerSec 
                    : 0;
                // Buffer length in ms is rounded to the nearest value. For example, 480 frames at
                // 48000 Hz gives (480000 + 24000) / 48000 = 10 ms, and the wait is (10 + 2) / 4 =
                // 3 ms, about a quarter of the buffer. With no buffer frames yet, the wait is 5
                // ms.
                var timeout = bufferSizeInMillis == 0 ? 5 : (uint)(bufferSizeInMillis + 2) / 4;

                var res = Kernel32.WaitForSingleObject(m_eventHandle, timeout);
                // Reread after every wait, whether it timed out or was signalled, so both events
                // see the driver's latest state.
                commonData = ReadCommonData();

                if (res == Kernel32.WAIT_STATUS.WAIT_FAILED)
                    throw new Exception("Wait failed");
                else if (res == Kernel32.WAIT_STATUS.WAIT_OBJECT_0)
                {
                    m_logger.Debug($"{funcLocName}: FI.Flags: {commonData.Drv.FI.Flags}, FI.HasStream: {commonData.Drv.FI.HasStream}, SI.State: {commonData.Drv.SI.State}, SI.BufferFrames: {commonData.Drv.SI.BufferFrames}");

                    if(commonData.Drv.FI.Flags.HasFlag(FilterFlags.WaitingForHost))
                    {
                        OnDriverRequest?.Invoke(this, commonData);
                        // The driver is answered only after every OnDriverRequest handler has
                        // returned.
                        m_ioControls.Notify(NTStatus.STATUS_SUCCESS);
                    }
                }

                if (commonData.Drv.SI.State == KSSTATE.KSSTATE_RUN)
                {
                    OnStreamInterval?.Invoke(this, commonData);
                }
                
            }

            m_logger.Info(funcLocName + ": Stopped");
        }

        public void Start()
        {
            lock (this)
            {
                if (m_running)
                    return;

                m_workerThread = new Thread(Worker);
                m_running = true;

                m_workerThread.Start();
            }
        }

        public void Stop() 
        {
            lock (this)
            {
                // The worker sees the cleared flag after its current wait, so Join blocks the
                // caller for up to one timeout plus any running handler.
                m_running = false;
                m_workerThread?.Join();
            }
        }
    }
}
