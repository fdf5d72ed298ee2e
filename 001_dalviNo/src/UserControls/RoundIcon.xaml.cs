/*
 * Holds the settings for a round icon: text, its font size, foreground and background brushes, an
 * outer size and a corner radius. Each is a plain dependency property with a default and no change
 * callback. The 50 size and 25 corner radius defaults make a circle, but the two are independent,
 * so changing Size alone does not keep the shape round.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Interaction logic for RoundIcon.xaml
    /// </summary>
    public partial class RoundIcon : UserControl
    {
        public RoundIcon()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Registered on RoundIcon under the inherited name. The default Gray_100 brush is one
        /// shared instance, used by every RoundIcon that sets no foreground of its own.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register(
                "Foreground",
                typeof(Brush),
                typeof(RoundIcon),
                new PropertyMetadata(Common.Colors.Gray_100)
                );
        public Brush Foreground
        {
            get { return (Brush)this.GetValue(ForegroundProperty); }
            set { this.SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Default Gray_600 from Common.Colors. As with Foreground, instances that set no brush
        /// share this one default.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(
                "Background",
                typeof(Brush),
                typeof(RoundIcon),
                new PropertyMetadata(Common.Colors.Gray_600)
                );
        public Brush Background
        {
            get { return (Brush)this.GetValue(BackgroundProperty); }
            set { this.SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Size of the icon text, 18 by default, kept separately from Control's own font size.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register(
                "FontSize",
                typeof(double),
                typeof(RoundIcon),
                new PropertyMetadata(18.0)
                );
        public double FontSize
        {
            get { return (double)this.GetValue(FontSizeProperty); }
            set { this.SetValue(FontSizeProperty, value); }
        }

        /// <summary>
        /// Text shown as the icon, empty by default.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text",
                typeof(string),
                typeof(RoundIcon),
                new PropertyMetadata(string.Empty)
                );
        public string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Outer size, 50 by default. CornerRadius does not follow it: for a circle, set
        /// CornerRadius to half of Size, as the defaults do.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(
                "Size",
                typeof(Double),
                typeof(RoundIcon),
                new PropertyMetadata(50.0)
                );
        public double Size
        {
            get { return (double)this.GetValue(SizeProperty); }
            set { this.SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Default 25 on every corner, which is half of the default Size.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(RoundIcon),
                new PropertyMetadata(new CornerRadius(25.0))
            );
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }
    }
}
