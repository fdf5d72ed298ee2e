/*
 * Represents an extended desktop backed by a virtual monitor, as a capture source with a preview
 * image. AddVirtualScreen builds an EDID, asks the graphics adapter singleton for a virtual
 * monitor, then polls GetVirtualScreen until Windows exposes the display and stores it as
 * PhysicalScreen. GetVirtualScreen finds the display by adapter name and manufacturer ID, then
 * takes its geometry from GetAllScreens by device name. RemoveVirtualScreen destroys only the
 * monitor this instance created, while RemoveAllVirtualScreens destroys every monitor the adapter
 * lists.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using NLog;
using Prism.Mvvm;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models.VirtualScreen;
using WindowsDisplayAPI;
using Resources = dalviNo.Properties.Resources;

namespace dalviNo.Models.ScreenSharing;

[DebuggerDisplay("{Title, nq}, {PhysicalScreen, nq}")]
class VirtualScreenSource : BindableBase, ICaptureSource
{
    public string Title => Resources.dialog__share_content__extended_screen ?? "";
    public SourceType Type => SourceType.Screen;
    /// <summary>
    /// Every capture descriptor depends on PhysicalScreen: without it the name is empty, Bounds and
    /// WorkingArea are Rectangle.Empty and ScreenNumber is -1.
    /// </summary>
    public string CaptureName => PhysicalScreen != null ? $"display:{PhysicalScreen.DeviceName}" : string.Empty;
    public Rectangle Bounds => PhysicalScreen?.Bounds ?? Rectangle.Empty;
    public Rectangle WorkingArea => PhysicalScreen?.WorkingArea ?? Rectangle.Empty;

    BitmapImage m_screenshot;
    public BitmapImage Screenshot
    {
        get => m_screenshot;
        // Unlike SetProperty, this raises PropertyChanged on every assignment, even when the same
        // image is set again.
        set
        {
            m_screenshot = value;
            RaisePropertyChanged(nameof(Screenshot));
        }
    }

    // The physical virtual screen
    public ScreenInfo PhysicalScreen { get; set; } = null;
    public int ScreenNumber => PhysicalScreen?.Number ?? -1;

    public VirtualScreenState State { get; set; } = VirtualScreenState.NotInstalled;
    private const string ADAPTER_DEVICE_NAME = "LorviRio Virtual Graphics Adapter";

    public bool IsValid => !GraphicsAdapterInterface.Instance.Initialized || GraphicsAdapterInterface.Instance.GetVirtualMonitorList().Count == 0;
    /// <summary>
    /// Holds the monitor created by AddVirtualScreen; RemoveVirtualScreen treats null as already
    /// removed.
    /// </summary>
    VirtualMonitor m_monitor = null;
    static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    public StillImages StillImage { get; set; } = StillImages.None;
    public static string MANUFACTURER_ID = "#WVI0100#";

    // Initialization of virtual screens
    public VirtualScreenSource(VirtualScreenState state)
    {
        State = state;
        // PhysicalScreen is still null here, so the constructor always yields the blank white
        // placeholder with a plus sign.
        m_screenshot = CreateScreenshot();
    }

    // This will setup a blank preview when no physical screen exists for
    // this virtual screen. I.e. when OS did not yet map it to a physical screen
    BitmapImage CreateScreenshot()
    {
        Bitmap image;

        // A mapped screen gives a bitmap of its own size, filled with its current pixels.
        // Otherwise a 1920×1080 canvas is used.
        if (PhysicalScreen != null)
        {
            image = new Bitmap(PhysicalScreen.Bounds.Width, PhysicalScreen.Bounds.Height);
        }
        else
        {
            image = new Bitmap(1920, 1080);
        }

        Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
        Graphics gfx = Graphics.FromImage(image);

        if (PhysicalScreen != null)
        {
            gfx.CopyFromScreen(PhysicalScreen.Bounds.Left, PhysicalScreen.Bounds.Top, 0, 0, image.Size);
        }

        var format = new StringFormat()
        {
            LineAlignment = StringAlignment.Center,
            Alignment = StringAlignment.Center
        };

        // The screen number is drawn at half the image height, for example 540 for a 1080-pixel
        // screen. The placeholder plus sign uses the full height.
        int firstEmSize = image.Height / 2;
        var path = new GraphicsPath();

        if (PhysicalScreen != null)
        {
            path.AddString($"{ScreenNumber}", FontFamily.GenericSansSerif, 0, firstEmSize, rect, format);
        }
        else
        {
            gfx.FillRectangle(Brushes.White, 0, 0, image.Width, image.Height);
            path.AddString("+", FontFamily.GenericSansSerif, 0, image.Height, rect, format);
        }

        // A black 8-pixel outline with a half-transparent white fill keeps the glyph readable over
        // any captured content.
        gfx.DrawPath(new Pen(Color.Black, 8), path);
        gfx.FillPath(new SolidBrush(Color.FromArgb(128, Color.White)), path);

        using var ms = new MemoryStream();
        image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        ms.Seek(0, SeekOrigin.Begin);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns. Freeze makes the image immutable and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        bitmap.Freeze();

        return bitmap;
    }

    public bool AddVirtualScreen(Device dev)
    {
        const string LOG_HEADER = "VirtualScreenSource.AddVirtualScreen";

        if (!GraphicsAdapterInterface.Instance.Initialized)
        {
            m_logger.Error($"{LOG_HEADER}: Driver not initialized");
            return false;
        }

        // Week of the year
        byte mfr_week = (byte)((DateTime.Now.DayOfYear / 7) + 1);
        const short product = 0x0100; // for virtual screens: Windows names the monitor WVI0100 (MANUFACTURER_ID)
        const short serial = 108;  // for virtual screens

        // The manufacture week is DayOfYear / 7 + 1 in integer math, so day 1 gives 1 and day 365
        // gives 53, which fits in a byte. Product and serial are constant, so every virtual screen
        // carries the same identity that GetVirtualScreen searches for.
        EDID edid = new EDID(mfr_week, (ushort)DateTime.Now.Year, product, serial);

        // Standard 1080p@60Hz (1920×1080) for 16:9 displays
        if (!Properties.Settings.Default.ScreenShareUse4K || !dev.Supports4K)
        {
            // This 1080p timing is used unless the 4K setting is on and the device supports 4K.
            // Read as an EDID detailed timing, 1920+280 by 1080+45 gives 2200×1125, or 2,475,000
            // pixels per frame. 148.5 MHz divided by that is 60 frames per second.
            edid.SetDetailedTimingDescriptor(
                    1,
                    148500,    // 148.5 MHz
                    1920, 280, 1080, 45,
                    88, 44, 4, 5,
                    1920, 1080, 0, 0
                    );
        }
        else
        {
            // Alternative: 4K@30Hz (3840×2160) for high-res
            edid.SetDetailedTimingDescriptor(
                1,
                594000,    // 594 MHz
                3840, 560, 2160, 90,
                176, 88, 8, 10,
                1920, 1080, 0, 0
            );
        }


        // A fresh GUID is passed on each call. Width and height come from the EDID just
        // configured.
        m_monitor = GraphicsAdapterInterface.Instance.CreateVirtualMonitor(Guid.NewGuid(), edid.GetData(), edid.Width, edid.Height);

        if (m_monitor == null)
        {
            m_logger.Error($"{LOG_HEADER}: Failed to add virtual screen with {edid.Width}x{edid.Height}");
            return false;
        }

        // Wait asynchronously for the screen to show up
        CancellationTokenSource cts = new CancellationTokenSource();
        // Polls every 50 ms on a pool thread because the new display may take time to appear. The
        // loop ends when a screen is found or the token is cancelled.
        Task<ScreenInfo> getVSTask = Task.Run(() =>
        {
            ScreenInfo result = null;

            do
            {
                result = GetVirtualScreen();

                if (result != null)
                {
                    break;
                }

                Thread.Sleep(50);
            }
            while (!cts.Token.IsCancellationRequested);

            return result;
        }, cts.Token);

        // If the settings timeout elapses or the poll returns null, the token is cancelled so the
        // loop stops. m_monitor stays set, so RemoveVirtualScreen can still destroy the monitor.
        if (getVSTask.Wait(Properties.Settings.Default.AttachExtendedScreenTimeout) && getVSTask.Result != null)
        {
            PhysicalScreen = getVSTask.Result;
            State = VirtualScreenState.Installed_MonitorActive;
            m_logger.Info($"{LOG_HEADER}: Virtual screen {PhysicalScreen} added");
            return true;
        }
        else
        {
            cts.Cancel();
            m_logger.Error($"{LOG_HEADER}: Failed to find added virtual screen");
            return false;
        }
    }

    public static ScreenInfo GetVirtualScreen()
    {
        const string LOG_HEADER = "VirtualScreenSource.GetVirtualScreen";

        try
        {
            // The search first wants a display on the named adapter whose path holds the
            // manufacturer ID. It then drops the adapter condition and accepts such a display from
            // any adapter.
            var displays = Display.GetDisplays();

            // Prefer our device name if multiple virtual devices are installed
            var ourDisplay = displays.FirstOrDefault(d => d.Adapter.DeviceName.Equals(ADAPTER_DEVICE_NAME) && d.DevicePath.Contains(MANUFACTURER_ID))
                             ?? displays.FirstOrDefault(d => d.DevicePath.Contains(MANUFACTURER_ID));

            if (ourDisplay != null)
            {
                // The display's name is matched against monitor device names, which is how the
                // virtual display gets its bounds and working area.
                var screen = GetAllScreens().FirstOrDefault(screen => screen.DeviceName.Equals(ourDisplay.DisplayName));

                if (screen == null)
                {
                    m_logger.Error($"{LOG_HEADER}: No virtual screen found with GetAllScreens()");
                }
                else
                {
                    // Check for possible duplicate of manufacturer and product ID
                    var existing_screens = displays.Count(display => display.DisplayName.Contains(ourDisplay.DisplayName));
                    // Counting displays whose name contains ours flags the screen as duplicated
                    // when more than one display matches.
                    if (existing_screens > 1)
                    {
                        screen.IsDuplicated = true;
                    }
                }

                // Returns null when no display is found, and also when no monitor matches the
                // display. Exceptions are logged and give null as well.
                return screen;
            }
            else
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, $"{LOG_HEADER}: Failed to get virtual screen");
            return null;
        }
    }

    private static List<ScreenInfo> GetAllScreens()
    {
        var result = new List<ScreenInfo>();

        // EnumDisplayMonitors calls the delegate once per monitor, and returning true continues
        // the enumeration. A monitor whose GetMonitorInfo call fails is skipped.
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            delegate (IntPtr hMonitor, IntPtr hdcMonitor, ref NativeMethods.RECT lprcMonitor, IntPtr dwData)
            {
                var mi = NativeMethods.MONITORINFOEX.Create();

                if (NativeMethods.GetMonitorInfo(hMonitor, ref mi))
                {
                    // Sizes come from the rectangle edges, so Left 1920 and Right 3840 give a
                    // width of 1920. The work area excludes parts such as the taskbar.
                    var screen = new ScreenInfo
                    {
                        Width = mi.Monitor.Right - mi.Monitor.Left,
                        Height = mi.Monitor.Bottom - mi.Monitor.Top,
                        Bounds = Rectangle.FromLTRB(mi.Monitor.Left, mi.Monitor.Top, mi.Monitor.Right, mi.Monitor.Bottom),
                        WorkingArea = Rectangle.FromLTRB(mi.WorkArea.Left, mi.WorkArea.Top, mi.WorkArea.Right, mi.WorkArea.Bottom),
                        DeviceName = mi.DeviceName,
                        IsDuplicated = false
                    };

                    result.Add(screen);
                }

                return true;
            }, IntPtr.Zero
        );

        return result;
    }

    public bool RemoveVirtualScreen()
    {
        const string LOG_HEADER = "VirtualScreenSource.RemoveVirtualScreen";

        if (!GraphicsAdapterInterface.Instance.Initialized)
        {
            m_logger.Error($"{LOG_HEADER}: Driver not initialized");
            return false;
        }

        // Already removed before?
        if (m_monitor == null)
        {
            m_logger.Info($"{LOG_HEADER}: Screen was already removed, no action required");
            return true;
        }

        return GraphicsAdapterInterface.Instance.DestroyVirtualMonitor(m_monitor);
    }

    public static void RemoveAllVirtualScreens()
    {
        const string LOG_HEADER = "VirtualScreenSource.RemoveAllVirtualScreens";

        // Does nothing when the adapter is not initialised. Otherwise it destroys every listed
        // monitor from last to first, logging each result and carrying on after a failure.
        if (GraphicsAdapterInterface.Instance.Initialized)
        {
            var allMonitors = GraphicsAdapterInterface.Instance.GetVirtualMonitorList();
            if (allMonitors.Count > 0)
            {
                for (int i = allMonitors.Count - 1; i >= 0; i--)
                {
                    if (!GraphicsAdapterInterface.Instance.DestroyVirtualMonitor(allMonitors[i]))
                    {
                        m_logger.Error($"{LOG_HEADER}: Failed to remove virtual screen {allMonitors[i]}");
                    }
                    else
                    {
                        m_logger.Info($"{LOG_HEADER}: Virtual screen {allMonitors[i]} removed");
                    }
                }
            }
        }
    }
}
