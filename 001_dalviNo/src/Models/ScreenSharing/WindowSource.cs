/*
 * Wraps a window handle as a capture source, reading its title, class name, bounds and a preview
 * image through Win32 calls. Title and class name are read lazily and cached once non-empty, while
 * Bounds is queried fresh on each access. The constructor decides readiness: with desktop
 * composition on it only checks for a title and non-zero size, otherwise it also renders its own
 * screenshot with PrintWindow.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

using NLog;
using Prism.Mvvm;
using dalviNo.Helper;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing;

[DebuggerDisplay("{Title, nq}, {Bounds, nq}, {CaptureName, nq}")]
public class WindowSource : BindableBase, ICaptureSource
{
    public IntPtr ThumbID { get; set; } = IntPtr.Zero;

    public readonly IntPtr Hwnd;

    public SourceType Type => SourceType.Window;

    private string m_title = string.Empty;
    /// <summary>
    /// An empty result is not cached, so each read retries the Win32 calls.
    /// </summary>
    public string Title
    {
        get
        {
            if (string.IsNullOrEmpty(m_title))
            {
                // GetWindowTextLength returns 0 both for an untitled window and on error, so the
                // last error is cleared first and read back below.
                NativeMethods.SetLastError(0);
                int length = NativeMethods.GetWindowTextLength(Hwnd);

                if (length > 0)
                {
                    StringBuilder sb = new(length);
                    // The buffer holds length characters, and the count passed leaves one more for
                    // the terminating null.
                    if (NativeMethods.GetWindowText(Hwnd, sb, sb.Capacity + 1) > 0)
                    {
                        m_title = sb.ToString().TrimEnd();
                        return m_title;
                    }
                }
                else
                {
                    // A window without title text is named by its class name instead. The logging
                    // below is therefore reached only when GetWindowText itself returns nothing.
                    m_title = ClassName;
                    return m_title;
                }

                const string LOG_HEADER = "WindowSource.Title";
                int lastError = Marshal.GetLastWin32Error();

                if (lastError != 0)
                {
                    LogHelper.OutputWin32Error(m_logger, $"{LOG_HEADER}: Failed to get window title", lastError);
                }
                else
                {
                    m_logger.Info($"{LOG_HEADER}: Window {Hwnd} has no window title");
                }
            }

            return m_title;
        }
    }

    private string m_className = string.Empty;
    public string ClassName
    {
        get
        {
            if (string.IsNullOrEmpty(m_className))
            {
                // As with Title, the name is cached only once non-empty, so a failed read is
                // retried next time.
                StringBuilder sb = new(255);

                if (NativeMethods.GetClassName(Hwnd, sb, sb.Capacity + 1) > 0)
                {
                    m_className = sb.ToString().TrimEnd();
                    return m_className;
                }

                const string LOG_HEADER = "WindowSource.ClassName";
                int lastError = Marshal.GetLastWin32Error();

                if (lastError != 0)
                {
                    LogHelper.OutputWin32Error(m_logger, $"{LOG_HEADER}: Failed to get window class name", lastError);
                }
                else
                {
                    m_logger.Info($"{LOG_HEADER}: Window {Hwnd} has no window class name");
                }
            }

            return m_className;
        }
    }

    public string CaptureName => $"window:{Hwnd}";

    public Rectangle Bounds
    {
        get
        {
            if (!NativeMethods.GetWindowRect(Hwnd, out NativeMethods.RECT rect))
            {
                LogHelper.OutputWin32Error(m_logger, "WindowSource.Bounds: Failed to get window bounds", Marshal.GetLastWin32Error());
                return Rectangle.Empty;
            }

            // RECT holds edges, which are turned into position and size: Left 100 and Right 900
            // give a width of 800.
            return new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }
    }

    public Rectangle WorkingArea => Bounds;

    private BitmapImage m_screenshot = null;
    public BitmapImage Screenshot
    {
        get => m_screenshot;
        set => SetProperty(ref m_screenshot, value);
    }

    public bool IsValid => NativeMethods.IsWindow(Hwnd);
    public bool Initialized { get; } = false;

    public StillImages StillImage { get; set; } = StillImages.None;

    static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    public WindowSource(IntPtr hwnd)
    {
        Hwnd = hwnd;

        if (IsDWMEnabled())
        {
            // Title falls back to the class name, so it is empty only when both are. No screenshot
            // is taken on this path, so Screenshot stays null until it is set.
            Initialized = !(string.IsNullOrEmpty(Title) || Bounds.Width == 0 || Bounds.Height == 0);
        }
        else
        {
            // DWM is disabled and we need to create the screenshots ourselves
            m_screenshot = CreateScreenshot();
            // CreateScreenshot returns null for a zero-sized window, which leaves the source
            // uninitialised.
            Initialized = !(string.IsNullOrEmpty(Title) || m_screenshot == null);
        }
    }

    public bool IsDWMEnabled()
    {
        // A non-zero HRESULT is treated as composition being off, which sends the constructor down
        // the self-capture path.
        int hresult = NativeMethods.DwmIsCompositionEnabled(out bool state);

        if (hresult != 0)
        {
            LogHelper.OutputWin32Error(m_logger, $"{nameof(IsDWMEnabled)}: Failed to check DWM state", Marshal.GetLastWin32Error());
            return false;
        }

        return state;
    }

    BitmapImage CreateScreenshot()
    {
        bool printFailed = false;
        if ((Bounds.Width == 0) || (Bounds.Height == 0))
            return null;

        Bitmap image = new(Bounds.Width, Bounds.Height);

        Graphics gfx = Graphics.FromImage(image);
        IntPtr hdc = gfx.GetHdc();
        // The full-content flag is tried first and plain PrintWindow second; the fallback image is
        // used only when both fail.
        if (!NativeMethods.PrintWindow(Hwnd, hdc, NativeMethods.PRINTWINDOW_FLAGS.RENDERFULLCONTENT) &&     // Windows 8.1+
            !NativeMethods.PrintWindow(Hwnd, hdc, NativeMethods.PRINTWINDOW_FLAGS.NONE))    // Windows 2000+
        {
            printFailed = true;
        }

        // The device context must be released before the Graphics object or the bitmap is used
        // again.
        gfx.ReleaseHdc(hdc);

        if (printFailed)
        {
            // The fallback replaces the capture with a 1920×1080 white image showing a resource
            // message. Its em size is height / 10, which is 108.
            image = new Bitmap(1920, 1080);

            var fallbackGfx = Graphics.FromImage(image);
            
            // Create a rectangle that covers the entire image
            var rect = new Rectangle(0, 0, image.Width, image.Height);
            fallbackGfx.FillRectangle(System.Drawing.Brushes.White, rect);

            var format = new StringFormat()
            {
                LineAlignment = StringAlignment.Center,
                Alignment = StringAlignment.Center
            };

            int firstEmSize = image.Height / 10;
            fallbackGfx.DrawString(Properties.Resources.dialog__share_content__preview_requires_admin_rights,
                new Font(FontFamily.GenericSansSerif, firstEmSize), System.Drawing.Brushes.Black, rect, format);
        }

        using var ms = new MemoryStream();
        image.Save(ms, ImageFormat.Jpeg);
        ms.Seek(0, SeekOrigin.Begin);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the stream during EndInit, so disposing the MemoryStream afterwards does
        // not affect the image.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();

        return bitmap;
    }
}
