/*
 * Converts a color string such as "#FF0000" into a WPF Brush through one shared static
 * BrushConverter.
 */
using System.Windows.Media;

namespace dalviNo.Helper
{
    public class ColorHelper
    {
        private static readonly BrushConverter brushConverter = new BrushConverter();

        public static Brush HexToBrush(string hex)
        {
            return (Brush)brushConverter.ConvertFromString(hex)!;
        }
    }
}
