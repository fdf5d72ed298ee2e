/*
 * Attached MaxLines property that caps a TextBlock at a number of lines by setting its MaxHeight.
 * The height per line is the LineHeight when set, else the font size times the font family's line
 * spacing, rounded up. Other element types keep the value but are not resized.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace dalviNo.Behaviors
{
    public static class LineHeightBehavior
    {
        public static readonly DependencyProperty MaxLinesProperty =
            DependencyProperty.RegisterAttached("MaxLines", 
                typeof(int), typeof(LineHeightBehavior), 
                new PropertyMetadata(0, OnMaxLinesPropertyChanged));

        public static void SetMaxLines(DependencyObject element, int value)
        {
            element.SetValue(MaxLinesProperty, value);
        }

        public static int GetMaxLines(DependencyObject element)
        {
            return (int)element.GetValue(MaxLinesProperty);
        }

        private static void OnMaxLinesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock tb)
            {
                var lineHeight = tb.LineHeight;
                if (double.IsNaN(lineHeight))
                {
                    lineHeight = Math.Ceiling(tb.FontSize * tb.FontFamily.LineSpacing);
                }

                // Example: FontSize 14 and LineSpacing 1.2 give ceil(16.8) = 17, so MaxLines 3
                // sets MaxHeight 51. This runs only when MaxLines changes, and setting 0 gives
                // MaxHeight 0.
                tb.MaxHeight = lineHeight * GetMaxLines(tb);
            }
        }
    }
}
