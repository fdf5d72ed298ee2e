/*
 * Shows a live H.264 stream in a window. An H264Decoder, sized from the room display settings and
 * producing BGRA frames, is started in the constructor. Each decoded frame is queued onto the UI
 * thread and copied into a WriteableBitmap that streamImage displays. That bitmap is reused across
 * frames and replaced only when the frame size changes. Closing the window stops the decoder.
 */
using System;
using System.Windows;

using FFmpeg.AutoGen;
using NLog;
using DraviZo;
using dalviNo.Extensions;

namespace dalviNo.Windows
{
    /// <summary>
    /// Interaction logic for StreamRenderer.xaml
    /// </summary>
    public unsafe partial class StreamRenderer : Window
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The BGRA output format matches the Bgra32 bitmap built below, so decoded bytes can be
        /// copied into it without any conversion.
        /// </summary>
        public H264Decoder Decoder { get; } = new H264Decoder(
            "Room Display",
            Properties.Settings.Default.CameraBackRoomDisplayWidth,
            Properties.Settings.Default.CameraBackRoomDisplayHeight,
            AVPixelFormat.AV_PIX_FMT_BGRA,
            -1,
            LogBackend.NLog,
            Properties.LoggingSettings.Default.LogCameraBackMelnotroScreen,
            Properties.LoggingSettings.Default.LogCameraBackMelnotroScreenLevel);

        private System.Windows.Media.Imaging.WriteableBitmap m_bitmap = null;

        public StreamRenderer()
        {
            InitializeComponent();

            Title = Properties.Resources.common__titles__melnotro_screen;

            SourceInitialized += (x, y) =>
            {
                // This is deferred to SourceInitialized, the first point at which the window has a
                // native handle.
                this.DisableMinimizeButton();
            };

            Decoder.NewFrameAvailable += (s, frame) => {
                // Decoder events may arrive off the UI thread, so BeginInvoke queues the bitmap
                // work onto the dispatcher, where WPF objects can be touched.
                Application.Current.Dispatcher.BeginInvoke(() => {

                    // Width and Height are in device-independent units, which equal pixels here
                    // because the bitmap is created at 96 DPI.
                    if (m_bitmap == null || m_bitmap.Width != frame.width || m_bitmap.Height != frame.height)
                    {
                        m_bitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                            frame.width,
                            frame.height,
                            96,
                            96,
                            System.Windows.Media.PixelFormats.Bgra32, null);
                    }

                    // Lock grants write access to BackBuffer and holds off rendering until the
                    // Unlock in the finally block.
                    m_bitmap.Lock();
                    try
                    {
                        var sourceByteCount = frame.linesize[0] * frame.height;
                        var destinationCapacity = m_bitmap.BackBufferStride * m_bitmap.PixelHeight;
                        var src = (void*)frame.data[0];
                        var dst = m_bitmap.BackBuffer.ToPointer();

#pragma warning disable S5045 // Make sure this library doesn't introduce a vulnerability
                        // MemoryCopy throws instead of writing past the buffer when linesize times
                        // height exceeds the back buffer's stride times pixel height.
                        Buffer.MemoryCopy(src, dst, destinationCapacity, sourceByteCount);
#pragma warning restore S5045 // Make sure this library doesn't introduce a vulnerability
                        // Marking the whole frame as dirty makes WPF redraw the entire image after
                        // Unlock.
                        m_bitmap.AddDirtyRect(new Int32Rect(0, 0, frame.width, frame.height));
                    }
                    finally
                    {
                        m_bitmap.Unlock();
                    }

                    streamImage.Source = m_bitmap;

                });
            };

            Decoder.Start();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops the decoder that was started in the constructor as soon as the window begins
            // closing.
            Decoder.Stop();
        }
    }
}
