/*
 * Describes one source that can be captured for screen sharing: its kind, names, screen rectangles
 * and validity, plus a settable screenshot and still image.
 */
using System.Drawing;
using System.Windows.Media.Imaging;
using dalviNo.Models.ScreenSharing;

namespace dalviNo.Interfaces
{
    public interface ICaptureSource
    {
        SourceType Type { get; }
        string Title { get; }
        string CaptureName { get; }
        Rectangle Bounds { get; }
        Rectangle WorkingArea { get; }
        BitmapImage Screenshot { get; set; }
        bool IsValid { get; }
        dalviNo.Models.ScreenSharing.StillImages StillImage { get; set; }
    }
}
