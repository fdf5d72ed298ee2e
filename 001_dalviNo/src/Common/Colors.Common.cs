/*
 * Shared palette of brushes, each built from a hex string by ColorHelper.HexToBrush: a gray scale
 * named Gray_900 down to Gray_100, orange and red accents each paired with a Highlight variant,
 * and four window colors.
 */
using System.Windows.Media;
using dalviNo.Helper;

namespace dalviNo.Common
{
    public static class Colors
    {
        /// <summary>
        /// Being static readonly, each brush is one shared instance made when the type is first
        /// used. If HexToBrush throws for any string, that first access fails with a
        /// TypeInitializationException and no field of the class can be read.
        /// </summary>
        public static readonly Brush Gray_900 = ColorHelper.HexToBrush("#1D1D1F");
        public static readonly Brush Gray_800 = ColorHelper.HexToBrush("#363638");
        public static readonly Brush Gray_700 = ColorHelper.HexToBrush("#444446");
        public static readonly Brush Gray_600 = ColorHelper.HexToBrush("#545456");
        public static readonly Brush Gray_500 = ColorHelper.HexToBrush("#7C7C80");
        public static readonly Brush Gray_400 = ColorHelper.HexToBrush("#AEAEB2");
        public static readonly Brush Gray_300 = ColorHelper.HexToBrush("#C7C7CC");
        public static readonly Brush Gray_200 = ColorHelper.HexToBrush("#E0E0E6");
        public static readonly Brush Gray_100 = ColorHelper.HexToBrush("#EDEDF2");
        /// <summary>
        /// Each accent is followed by its Highlight variant, so a new accent can keep that pairing
        /// by adding both fields.
        /// </summary>
        public static readonly Brush Melnotro_Orange = ColorHelper.HexToBrush("#F59A22");
        public static readonly Brush Melnotro_Orange_Highlight = ColorHelper.HexToBrush("#E08D1F");
        public static readonly Brush Melnotro_Red = ColorHelper.HexToBrush("#FF453A");
        public static readonly Brush Melnotro_Red_Highlight = ColorHelper.HexToBrush("#CC372E");
        public static readonly Brush Melnotro_Window_Red = ColorHelper.HexToBrush("#FE4161");
        public static readonly Brush Melnotro_Window_Green = ColorHelper.HexToBrush("#2FAD87");
        public static readonly Brush Melnotro_Window_Yellow = ColorHelper.HexToBrush("#FFDC46");
        public static readonly Brush Melnotro_Window_Blue = ColorHelper.HexToBrush("#319AFE");
    }
}
