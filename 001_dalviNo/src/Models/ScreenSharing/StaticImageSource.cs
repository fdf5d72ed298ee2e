/*
 * Stands in as a capture source with no screen, no capture name and empty bounds, used when a
 * still image is streamed.
 */
using Prism.Mvvm;
using System.Drawing;
using System.Windows.Media.Imaging;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing
{
    public class StaticImageSource : BindableBase, ICaptureSource
    {
        public SourceType Type { get { return SourceType.StaticImage; } }
        /// <summary>
        /// Title is the enum name of SourceType.StaticImage.
        /// </summary>
        public string Title { get { return System.Enum.GetName(typeof(SourceType), Type); } }
        /// <summary>
        /// SetSource passes this empty name and logs only the Title.
        /// </summary>
        public string CaptureName { get { return string.Empty; } }
        public Rectangle Bounds { get { return new Rectangle(); } }
        public Rectangle WorkingArea { get { return Bounds; } }
        public BitmapImage Screenshot { get; set; }
        public bool IsValid { get { return true; } }
        public StillImages StillImage { get; set; }
    }
}
