using System.Drawing;

namespace dalviNo.Models.ScreenSharing
{
    public class  ScreenInfo
    {
        public int Number { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }

        /// <summary>
        /// The bounds of the screen, including non-working area.
        /// </summary>
        public Rectangle Bounds { get; set; }

        public Rectangle WorkingArea { get; set; }
        public string DeviceName { get; set; }

        public bool IsDuplicated { get; set; }

        public override string ToString () =>
            $"{DeviceName} ({Width}x{Height}, {Bounds}, {(IsDuplicated ? "Duplicated" : "Extended")})";
    }
}
