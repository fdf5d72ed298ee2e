/*
 * Sets up the shared native library and builds ScreenRecorder instances. The static constructor
 * registers a process-wide log callback before any other member runs. The instance constructor
 * initialises the library with encoding settings and can list the available encoders.
 * CreateRecorder renders a bundled still image into a fixed 3840x2160 BGRA byte array. It copies
 * the array into unmanaged memory for the recorder's constructor and frees that memory once the
 * constructor returns. The remaining methods forward directly to the native library.
 */
using NLog;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing
{
    public class ScreenRecorderFactory : IScreenRecorderFactory
    {
        /// <summary>
        /// Cdecl matches the imports, so native code can call managed logging through this delegate
        /// type.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LoggerCallback(string message);

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int ScreenRecorderRegisterGlobalLogger(LoggerCallback cb);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void ScreenRecorderInit(int maxWidth, int maxHeight, int quality, int fps, bool logFFmpegMessages, bool logEncoderTimestamps);
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void ScreenRecorderUpdateEncodersForScreens();
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void ScreenRecorderListAllEncoders();
        [DllImport(@".\ScreenRecorder\ScreenRecorder.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void ScreenRecorderCleanup();

        /// <summary>
        /// Held in a static field so the registered delegate remains reachable for the life of the
        /// process.
        /// </summary>
        private static readonly LoggerCallback globalLoggerCallback;

        /// <summary>
        /// Runs once, before the type's first use, so registration precedes ScreenRecorderInit in
        /// the instance constructor.
        /// </summary>
        static ScreenRecorderFactory()
        {
            globalLoggerCallback = DoLog;
            ScreenRecorderRegisterGlobalLogger(globalLoggerCallback);
        }

        private static void DoLog(string message)
        {
            // "(0)" separates library-wide messages from recorder messages tagged with stream id 1
            // or 2.
            m_logger.Info("(0) " + message);
        }

        public ScreenRecorderFactory(int quality, int maxWidth, int maxHeight, int fps, bool logFFmpegMessages, bool logEncoderTimestamps)
        {
            ScreenRecorderInit(maxWidth, maxHeight, quality, fps, logFFmpegMessages, logEncoderTimestamps);      // required to initialize the descriptions available in "CLog" (that's being used by FFMPEGLib.dll)

            // Encoder listing depends on a logging setting and is skipped otherwise.
            if (Properties.LoggingSettings.Default.LogScreenShareEncoders)
            {
                ListAllEncoders();
            }
        }

        public ScreenRecorder CreateRecorder(bool isForStream2, bool captureAudio, int quality, int maxWidth, int maxHeight, int fps, int minFps, bool showStats, int statsInterval, bool logFFmpegMessages, bool logGrabberTimestamps, bool logMuxerTimestamps, StillImages stillImage = StillImages.Default)
        {
            byte[] staticImageArray = CreateStaticImageArray(stillImage);       // the unmanaged C++ ".dll" needs a raw image buffer

            // A null means the still image could not be built; a non-null recorder may still
            // report Initialized as false.
            if (staticImageArray == null)
            {
                return null;
            }

            // The unmanaged copy is freed right after the constructor call, so the pointer is
            // valid only during that call.
            IntPtr staticImageBufferPointer = Marshal.AllocHGlobal(staticImageArray.Length);
            Marshal.Copy(staticImageArray, 0, staticImageBufferPointer, staticImageArray.Length);

            ScreenRecorder recorder = new ScreenRecorder(isForStream2, captureAudio, quality, maxWidth, maxHeight, fps, minFps, showStats, statsInterval, logFFmpegMessages, logGrabberTimestamps, logMuxerTimestamps, staticImageBufferPointer, staticImageArray.Length);

            Marshal.FreeHGlobal(staticImageBufferPointer);

            return recorder;
        }

        public void UpdateEncodersForScreens()
        {
            ScreenRecorderUpdateEncodersForScreens();
        }

        public void ListAllEncoders()
        {
            ScreenRecorderListAllEncoders();
        }

        public void Cleanup()
        {
            ScreenRecorderCleanup();
        }

        private static byte[] CreateStaticImageArray(StillImages stillImage)
        {
            // 3840 * 2160 * 4 = 33,177,600 bytes, a fixed size regardless of the chosen image.
            byte[] staticImage = new byte[3840 * 2160 * 4/*BGRA format, 8 Bit per channel*/];

            try
            {
                MemoryStream imageStream = new MemoryStream();
                // WPF loads the pack resource and re-encodes it as BMP in memory so
                // System.Drawing's Bitmap can read it.
                System.Windows.Media.Imaging.BmpBitmapEncoder encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                System.Windows.Media.Imaging.BitmapImage bitmap = null;

                switch (stillImage)
                {
                    case StillImages.LorviRio:
                        bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/LorviRio.jpg"));
                        break;
                    case StillImages.WaitingForContent:
                        bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/WaitingForContent.jpg"));
                        break;
                    // Default uses the same resource as the first case; any value outside the
                    // three cases leaves bitmap null.
                    case StillImages.Default:
                        bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/LorviRio.jpg"));
                        break;
                }

                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                encoder.Save(imageStream);
                
                Bitmap bmp = new Bitmap(imageStream);
                // With Format32bppArgb, each pixel lies in memory as B, G, R, A bytes, matching
                // the layout noted on the array.
                BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Marshal.Copy(bmpData.Scan0, staticImage, 0, staticImage.Length);
                bmp.UnlockBits(bmpData);
                
                return staticImage;
            }
            catch (Exception ex)
            {
                // Any failure in loading, encoding or copying is logged here, and the null return
                // makes CreateRecorder return null.
                m_logger.Error(ex, $"{nameof(ScreenRecorderFactory)}.{nameof(CreateStaticImageArray)}: Failed to create static image");

                return null;
            }
        }
    }
}
