/*
 * A button that stores the values for one settings menu entry. These are an icon glyph with its
 * font size and family, an image path, a text, a corner radius, a round-icon flag, a selection
 * flag and the backgrounds for hover and selected states. All are plain dependency properties with
 * defaults and no change callbacks, and the class holds no logic beyond storing them. IsSelected
 * is never set by the class itself, so whoever owns the menu must set and clear it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dalviNo.Common;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsMenuItemUC.xaml
    /// </summary>
    public partial class SettingsMenuItemUC : Button
    {
        public SettingsMenuItemUC()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Icon glyph as a string, drawn with IconFontFamily; empty by default.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(
                "Icon",
                typeof(string),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(string.Empty)
                );
        public string Icon
        {
            get { return (string)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Font size for the icon glyph, 16 by default.
        /// </summary>
        public static readonly DependencyProperty IconFontSizeProperty =
            DependencyProperty.Register(
                "IconFontSize",
                typeof(double),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(16.0)
                );
        public double IconFontSize
        {
            get { return (double)this.GetValue(IconFontSizeProperty); }
            set { this.SetValue(IconFontSizeProperty, value); }
        }

        /// <summary>
        /// The default family loads the font file relative to the application's pack root; the part
        /// after '#' names the family inside the file. Instances that set no family share this one
        /// default instance.
        /// </summary>
        public static readonly DependencyProperty IconFontFamilyProperty =
            DependencyProperty.Register(
                "IconFontFamily",
                typeof(FontFamily),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(
                    new FontFamily(new Uri("pack://application:,,,/"), "./fonts/melnotro-font.ttf#melnotro-font")
                    )
                );
        public FontFamily IconFontFamily
        {
            get { return (FontFamily)this.GetValue(IconFontFamilyProperty); }
            set { this.SetValue(IconFontFamilyProperty, value); }
        }

        /// <summary>
        /// Image path kept as a plain string and not checked here; empty by default.
        /// </summary>
        public static readonly DependencyProperty ImageUriProperty =
            DependencyProperty.Register(
                "ImageUri",
                typeof(string),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(string.Empty)
                );
        public string ImageUri
        {
            get { return (string)this.GetValue(ImageUriProperty); }
            set { this.SetValue(ImageUriProperty, value); }
        }

        /// <summary>
        /// Default 0 gives square corners.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(new CornerRadius(0))
            );
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Label text, empty by default.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text",
                typeof(string),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(string.Empty)
                );
        public string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Flag for a round icon, off by default. Nothing in this class reacts to it, so its effect
        /// depends entirely on whatever binds to it.
        /// </summary>
        public static readonly DependencyProperty IsRoundIconProperty =
            DependencyProperty.Register(
                "IsRoundIcon",
                typeof(bool),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(false)
                );
        public bool IsRoundIcon
        {
            get { return (bool)this.GetValue(IsRoundIconProperty); }
            set { this.SetValue(IsRoundIconProperty, value); }
        }
        /// <summary>
        /// Background for the hover state, default Gray_500 from Common.Colors, shared by instances
        /// that set no brush of their own.
        /// </summary>
        public static readonly DependencyProperty BackgroundMouseOverProperty =
            DependencyProperty.Register(
                "BackgroundMouseOver",
                typeof(Brush),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(Common.Colors.Gray_500)
                );
        public Brush BackgroundMouseOver
        {
            get { return (Brush)this.GetValue(BackgroundMouseOverProperty); }
            set { this.SetValue(BackgroundMouseOverProperty, value); }
        }

        /// <summary>
        /// Selection state, false by default. Clicking the button does not change it here.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(
                "IsSelected",
                typeof(bool),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(false)
                );
        public bool IsSelected
        {
            get { return (bool)this.GetValue(IsSelectedProperty); }
            set { this.SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Background for the selected state, default Gray_600. This is the same brush RoundIcon
        /// uses as its default background.
        /// </summary>
        public static readonly DependencyProperty BackgroundSelectedProperty =
            DependencyProperty.Register(
                "BackgroundSelected",
                typeof(Brush),
                typeof(SettingsMenuItemUC),
                new PropertyMetadata(Common.Colors.Gray_600)
                );
        public Brush BackgroundSelected
        {
            get { return (Brush)this.GetValue(BackgroundSelectedProperty); }
            set { this.SetValue(BackgroundSelectedProperty, value); }
        }
    }
}
