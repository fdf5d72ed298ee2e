/*
 * Presents one physical monitor as a capture source whose properties are derived from its Screen
 * object. CaptureName is the text handed to the native recorder. The constructor builds a
 * thumbnail by copying the screen's pixels, or white if copying fails, then overlays the screen
 * number in large outlined digits. The result is encoded as JPEG and loaded into a frozen
 * BitmapImage. Screenshot notifies bindings through SetProperty when a new image is assigned.
 */
using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing
{
    [DebuggerDisplay("{Title, nq}, {PhysicalScreen, nq}")]
    public class ScreenSource : BindableBase, ICaptureSource
    {
        private BitmapImage m_screenshot;

        public SourceType Type { get { return SourceType.Screen; } }
        public string Title { get { return $"{Properties.Resources.dialog__share_content__screen} {ScreenNumber}"; } }
        /// <summary>
        /// The "display:" prefix plus the device name is what SetSource passes to the native
        /// recorder.
        /// </summary>
        public string CaptureName { get { return $@"display:{PhysicalScreen.DeviceName}"; } }
        public Rectangle Bounds { get { return PhysicalScreen.Bounds; } }
        public Rectangle WorkingArea { get { return PhysicalScreen.WorkingArea; } }
        public BitmapImage Screenshot { get { return m_screenshot; } set { SetProperty(ref m_screenshot, value); } }
        /// <summary>
        /// An empty working area marks the screen as invalid.
        /// </summary>
        public bool IsValid { get { return PhysicalScreen.WorkingArea != default; } }

        public Screen PhysicalScreen { get; }
        /// <summary>
        /// Title reads this live, but the thumbnail shows the number it had when it was drawn,
        /// until a new CreateScreenshot result is assigned.
        /// </summary>
        public int ScreenNumber { get; set; }
        public StillImages StillImage { get; set; }

        public ScreenSource(Screen screen, int number)
        {
            this.PhysicalScreen = screen;
            this.ScreenNumber = number;

            m_screenshot = CreateScreenshot();
        }

        /// <summary>
        /// Returns a new image and does not assign it to Screenshot.
        /// </summary>
        public BitmapImage CreateScreenshot()
        {
            Bitmap bmpScreenshot = new Bitmap(PhysicalScreen.Bounds.Width, PhysicalScreen.Bounds.Height);
            Graphics gfxScreenshot = Graphics.FromImage(bmpScreenshot);

            try
            {
                gfxScreenshot.CopyFromScreen(PhysicalScreen.Bounds.Left, PhysicalScreen.Bounds.Top, 0, 0, bmpScreenshot.Size);       // see https://msdn.microsoft.com/en-us/library/system.drawing.graphics.copyfromscreen(v=vs.110).aspx
            }
            catch (Win32Exception)
            {   // no "catch all" (or use "WIN32Exception ex") because compiler warns "CS0168: variable ex is declared but never used"
                gfxScreenshot.FillRectangle(Brushes.White, 0, 0, bmpScreenshot.Width, bmpScreenshot.Height);     // DRM protected content (e.g. Netflix) cannot be captured, so replace it by static image
            }

            StringFormat sf = new StringFormat();
            sf.LineAlignment = StringAlignment.Center;
            sf.Alignment = StringAlignment.Center;

            // For a 1920x1080 screen, the digits are 540 pixels high and centred at (960, 540).
            int fontHeight = bmpScreenshot.Height / 2;
            float x = bmpScreenshot.Width / 2;                  // e.g. 32 / 2 = 16
            float y = bmpScreenshot.Height / 2;

            GraphicsPath gp = new GraphicsPath();
            gp.AddString(ScreenNumber.ToString(), FontFamily.GenericSansSerif, (int)FontStyle.Regular, fontHeight, new Point((int)x, (int)y), sf);

            gfxScreenshot.DrawPath(new Pen(Color.Black, 5), gp);                                        // draw black outline
            gfxScreenshot.FillPath(new SolidBrush(Color.FromArgb(128, Color.White)), gp);               // add white font in the middle, with an alpha of about 50%

            using (MemoryStream memory = new MemoryStream())
            {
                bmpScreenshot.Save(memory, ImageFormat.Jpeg);

                // Rewound so BitmapImage reads the JPEG from the start.
                memory.Seek(0, SeekOrigin.Begin);

                BitmapImage btmImage = new BitmapImage();

                btmImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the using block disposes it. Freeze lets other threads use it.
                btmImage.CacheOption = BitmapCacheOption.OnLoad;
                btmImage.StreamSource = memory;
                btmImage.EndInit();
                btmImage.Freeze();

                return btmImage;
            }
        }
    }
}
