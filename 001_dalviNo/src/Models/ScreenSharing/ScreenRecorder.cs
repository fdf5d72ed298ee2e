/*
 * Wraps one native screen recorder handle that the constructor creates. Start runs a long-lived
 * worker loop. The loop pulls encoded bytes through Next into a 1 MiB buffer and writes them to
 * the device stream and to an optional file stream. SetSource, Pause, Resume and Next share one
 * lock, so their native calls never overlap. Capture, connection and lost-window problems are
 * reported through the public delegate fields. The expected order is construct, SetSource, Start,
 * then Stop. Until a source is set, Next returns 0 and the loop only sleeps. Stop ends the loop,
 * logs totals, destroys the handle and closes both streams.
 */
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing
{
    public class ScreenRecorder
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int ScreenRecorderCreate(out IntPtr handle, ScreenRecorderFactory.LoggerCallback cb, bool isForStream2, bool captureAudio, int quality, int maxWidth, int maxHeight, int fps, int minFps, bool showStats, int statsInterval, bool logFFmpegMessages, bool logGrabberTimestamps, bool logMuxerTimestamps, IntPtr staticImageBufferPointer, int staticImageBufferSize);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int ScreenRecorderSetSource(IntPtr handle, string source, int startupDelay);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern long ScreenRecorderNext(IntPtr handle, byte[] data, int count);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int ScreenRecorderPause(IntPtr handle);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int ScreenRecorderResume(IntPtr handle);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool ScreenRecorderIsPaused(IntPtr handle);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool ScreenRecorderIsWindowLost(IntPtr handle);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int ScreenRecorderDestroy(IntPtr handle);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool ScreenRecorderGetStatistics(IntPtr handle, out ulong measuredDuration, out double framesPerSec, out double bytesPerSec, out ulong totalDuration, out uint totalFrames, out ulong totalBytes);

        /// <summary>
        /// Kept in a field so the delegate handed to ScreenRecorderCreate stays reachable, and is
        /// not collected, while native code can still call it.
        /// </summary>
        private readonly ScreenRecorderFactory.LoggerCallback loggerCallback;

        private readonly object m_lockObj = new object();
        /// <summary>
        /// Assigned only through the out parameter of ScreenRecorderCreate; it stays IntPtr.Zero if
        /// the constructor never sets it.
        /// </summary>
        private readonly IntPtr m_handle = IntPtr.Zero;

        private readonly byte[] m_buffer;

        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while DoWork reads it on the
        /// worker thread.
        /// </summary>
        private volatile bool m_stopped;

        private Task m_worker;

        private Stream m_remoteDeviceStream;
        private FileStream m_fileStream;

        /// <summary>
        /// Written by the worker and cleared by SetSource, so WindowLostError fires at most once
        /// per source.
        /// </summary>
        private bool m_windowLostErrorReceived;

        /// <summary>
        /// True only when ScreenRecorderCreate returned 0 or -2; any other code leaves both this
        /// and IsAudioSuccessfullyInitialized false.
        /// </summary>
        public bool Initialized { get; }
        public virtual bool IsAudioSuccessfullyInitialized { get; }

        public ICaptureSource Source { get; private set; }

        /// <summary>
        /// Queries the native handle directly, outside m_lockObj.
        /// </summary>
        public bool IsPaused { get => ScreenRecorderIsPaused(m_handle); }

        public int StreamId { get; private set; }

        /// <summary>
        /// These are plain delegate fields, not events, so any holder of the object can replace or
        /// invoke them.
        /// </summary>
        public EventHandler ConnectionLost;
        public EventHandler CaptureScreenError;
        public EventHandler CaptureError;
        public EventHandler WindowLostError;

        public ScreenRecorder(bool isForStream2, bool captureAudio, int quality, int maxWidth, int maxHeight, int fps, int minFps, bool showStats, int statsInterval, bool logFFmpegMessages, bool logGrabberTimestamps, bool logMuxerTimestamps, IntPtr staticImageBufferPointer, int staticImageBufferSize)
        {
            // 1024 * 1024 = 1,048,576 bytes, the most a single Next call can return.
            m_buffer = new byte[1024 * 1024];
            m_stopped = false;

            // The id, 1 or 2, prefixes every log line written by this instance.
            StreamId = isForStream2 ? 2 : 1;

            loggerCallback = DoLog;

            int error = ScreenRecorderCreate(out m_handle, loggerCallback, isForStream2, captureAudio, quality, maxWidth, maxHeight, fps, minFps, showStats, statsInterval, logFFmpegMessages, logGrabberTimestamps, logMuxerTimestamps, staticImageBufferPointer, staticImageBufferSize);

            if (error == 0 || error == -2)
            {
                IsAudioSuccessfullyInitialized = error == 0;    // set the audio status based on whether the error returned is 0 or -2, which means that no windows were found initially (0 = no error)
                Initialized = true;
            }
        }

        /// <summary>
        /// Receives messages from this native instance and tags them with the stream id, unlike the
        /// factory's global "(0)" logger.
        /// </summary>
        private void DoLog(string message)
        {
            m_logger.Info($"({StreamId}) {message}");
        }

        /// <summary>
        /// The streams are stored before the worker starts so the loop sees them. LongRunning gives
        /// the loop its own thread because it runs until Stop.
        /// </summary>
        public virtual void Start(Stream remoteDeviceStream, FileStream fileStream)
        {
            m_remoteDeviceStream = remoteDeviceStream;
            m_fileStream = fileStream;

            m_worker = Task.Factory.StartNew(DoWork, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public virtual bool SetSource(ICaptureSource source, int startupDelay = 0)
        {
            lock (m_lockObj)
            {
                // On failure, Source and the window-lost flag keep their previous values.
                if (ScreenRecorderSetSource(m_handle, source.CaptureName, startupDelay) < 0)
                {   // Returns 0 or positive value on success
                    return false;
                }

                // Cleared so a lost window on the new source can be reported again.
                m_windowLostErrorReceived = false;

                // CaptureName is appended in parentheses only when non-empty; a static image
                // source logs just its Title.
                m_logger.Info($"({StreamId}) {nameof(ScreenRecorder)}.{nameof(SetSource)}: Using source '{source.Title}{(string.IsNullOrEmpty(source.CaptureName) ? string.Empty : $" ({source.CaptureName})")}'");
                Source = source;

                return true;
            }
        }

        private void DoWork()
        {
            string methodName = "ScreenRecorder.DoWork";
            bool captureScreenErrorReceived = false;

            uint mmcssTaskIndex = 0;
            // Joining the "Pro Audio" multimedia class raises this thread's scheduling priority. A
            // failure is only logged, and capture continues.
            if (Avrt.AvSetMmThreadCharacteristics("Pro Audio", ref mmcssTaskIndex).IsInvalid)
            {
                m_logger.Error($"({StreamId}) {methodName}: Failed to set thread characteristic to 'Pro Audio'");
            }

            // Paired with timeEndPeriod(1) after the loop, which both break paths still reach.
            WinMm.MMRESULT mmResult = WinMm.timeBeginPeriod(1);     // request a timer resolution of 1ms
            if (mmResult != WinMm.MMRESULT.MMSYSERR_NOERROR)
            {
                m_logger.Error($"({StreamId}) {methodName}: Failed to set minimum timer resolution ({mmResult})");
            }

            while (!m_stopped)
            {
                int count = (int)Next();

                // A screen source tolerates one failure: the first raises CaptureScreenError and
                // the loop continues. A second failure with no data in between, or any failure on
                // another source type, raises CaptureError and ends the loop. For example, fail
                // then fail ends the loop, while fail, data, fail raises CaptureScreenError twice.
                if (count < 0)
                {
                    if (Source.Type == SourceType.Screen && !captureScreenErrorReceived)
                    {
                        CaptureScreenError?.Invoke(this, new EventArgs());
                        captureScreenErrorReceived = true;
                    }
                    else
                    {
                        // Raised on a separate task, so the loop can break and finish without
                        // waiting for handlers.
                        Task.Run(() => CaptureError?.Invoke(this, new EventArgs()));
                        break;
                    }
                }
                else if (count > 0)
                {
                    // Reset on data so a later screen failure again gets one tolerated attempt.
                    captureScreenErrorReceived = false;

                    try
                    {
                        // An exception from either write, device or file, is treated as a lost
                        // connection and stops the loop.
                        m_remoteDeviceStream.Write(m_buffer, 0, count);
                        m_fileStream?.Write(m_buffer, 0, count);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, $"({StreamId}) {methodName}: Failed to send stream data to device");

                        Task.Run(() => ConnectionLost?.Invoke(this, new EventArgs()));
                        break;
                    }
                }
                else
                {   // Avoids 100% CPU load when there is no content (e.g. window with source document gets lost)
                    Thread.Sleep(1);
                }

                // Checked on every pass, including empty ones; the flag limits this to one event
                // until SetSource clears it.
                if (!m_windowLostErrorReceived && ScreenRecorderIsWindowLost(m_handle))
                {
                    m_windowLostErrorReceived = true;
                    Task.Run(() => WindowLostError?.Invoke(this, new EventArgs()));
                }
            }

            mmResult = WinMm.timeEndPeriod(1);
            if (mmResult != WinMm.MMRESULT.MMSYSERR_NOERROR)
            {
                m_logger.Error($"({StreamId}) {methodName}: Failed to reset minimum timer resolution ({mmResult})");
            }
        }

        /// <summary>
        /// Returns the native code unchanged. The lock keeps it from running during Next or
        /// SetSource.
        /// </summary>
        public int Pause()
        {
            lock (m_lockObj)
            {
                return ScreenRecorderPause(m_handle);
            }
        }

        public int Resume()
        {
            lock (m_lockObj)
            {
                return ScreenRecorderResume(m_handle);
            }
        }

        /// <summary>
        /// The flag is set first, and Wait blocks until the loop sees it, so the handle is never
        /// destroyed while Next may be using it.
        /// </summary>
        public int Stop()
        {
            try
            {
                m_stopped = true;

                m_worker?.Wait();

                if (m_handle != IntPtr.Zero)
                {
                    // Totals are logged only when the call succeeds and both totals are nonzero,
                    // which keeps the divisions below away from zero.
                    if (ScreenRecorderGetStatistics(m_handle, out ulong measuredDuration, out double framesPerSec, out double bytesPerSec, out ulong totalDuration, out uint totalFrames, out ulong totalBytes) && totalDuration > 0L && totalFrames > 0)
                    {
                        Kernel32.QueryPerformanceFrequency(out long freq);
                        // totalDuration is divided by the performance-counter frequency, so it is
                        // treated as counter ticks converted to seconds.
                        double duration = (double)totalDuration / freq;

                        // Converts bytes per second to kilobits per second, e.g. 250,000 B/s * 8 /
                        // 1000 = 2000 kbit/s. The rate comes from the native measurement, while
                        // fps is computed from totals.
                        double bitrate = bytesPerSec * 8 / 1000;
                        double actualFramesPerSec = totalFrames / duration;
                        double sizeKb = totalBytes / 1024.0;

                        // Splits seconds into hours, minutes and seconds; for example, 3725.5 s
                        // gives hh = 1 and leaves 125.5, then mm = 2 leaves 5.5, printed as "
                        // 1:02:05.5000000".
                        int hh = (int)(duration / 3600.0);
                        duration -= hh * 3600;

                        int mm = (int)(duration / 60.0);
                        duration -= mm * 60;

                        // A fixed en-US culture keeps the decimal point independent of the
                        // machine's locale.
                        string statistics = string.Format(new CultureInfo("en-US"), "fps={0,7:0.000} bitrate={1,10:0.000}kbits/s (time={2,3:0}:{3,2:00}:{4,10:00.0000000} frames={5,6:0} size={6,12:0.000}KB)", actualFramesPerSec, bitrate, hh, mm, duration, totalFrames, sizeKb);

                        m_logger.Info($"({StreamId}) {nameof(ScreenRecorder)}.{nameof(Stop)}: Total stats: {statistics}");
                    }

                    return ScreenRecorderDestroy(m_handle);
                }
                else
                {
                    return 0;
                }
            }
            finally
            {
                // Runs even if Wait or a native call throws. The recorder closes the streams it
                // was given in Start, and nulling them makes a repeated Stop skip them.
                m_remoteDeviceStream?.Flush();
                m_remoteDeviceStream?.Close();
                m_remoteDeviceStream = null;

                m_fileStream?.Flush();
                m_fileStream?.Close();
                m_fileStream = null;
            }
        }

        /// <summary>
        /// Returns 0 without calling native code while no source is set, which makes the worker
        /// sleep 1 ms; the lock serialises it with SetSource, Pause and Resume.
        /// </summary>
        private long Next()
        {
            lock (m_lockObj)
            {
                if (Source == null)
                {
                    return 0;
                }

                return ScreenRecorderNext(m_handle, m_buffer, m_buffer.Length);
            }
        }
    }
}
