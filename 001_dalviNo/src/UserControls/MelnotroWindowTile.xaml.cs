/*
 * Tile control based on Border that exposes a preview image, how that image is stretched, and a
 * title as dependency properties so markup can bind them; its only logic is loading its markup in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using dalviNo.Models.Meetings;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Interaction logic for MelnotroWindowTile.xaml
    /// </summary>
    public partial class MelnotroWindowTile : Border
    {
        public static readonly DependencyProperty PreviewImageProperty = DependencyProperty.Register
        (
            "PreviewImage", typeof(ImageSource), typeof(MelnotroWindowTile)
        );
        public ImageSource PreviewImage
        {
            get => (ImageSource)GetValue(PreviewImageProperty);
            set => SetValue(PreviewImageProperty, value);
        }

        /// <summary>
        /// Defaults to Uniform, which scales the image to fit while keeping its aspect ratio;
        /// PreviewImage and Title declare no default, so they start as null.
        /// </summary>
        public static readonly DependencyProperty PreviewImageStretchProperty = DependencyProperty.Register
        (
            "PreviewImageStretch", typeof(Stretch), typeof(MelnotroWindowTile),
            new PropertyMetadata(Stretch.Uniform)
        );
        public Stretch PreviewImageStretch
        {
            get => (Stretch)GetValue(PreviewImageStretchProperty);
            set => SetValue(PreviewImageStretchProperty, value);
        }

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register
        (
            "Title", typeof(string), typeof(MelnotroWindowTile)
        );
        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public MelnotroWindowTile()
        {
            InitializeComponent();
        }
    }
}
