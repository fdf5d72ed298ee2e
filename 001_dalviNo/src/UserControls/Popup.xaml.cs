/*
 * Works out how much space to leave on each side of the popup's content so the content sits
 * centred. The space depends on the requested PopupHeight and PopupWidth and on the measured sizes
 * of the control and its content. Changing either requested size, resizing the control or loading
 * the content recomputes both differences through CalculateGridLengthDifference. The results go
 * into the read-only PopupHeightDifference and PopupWidthDifference properties, which other
 * elements can bind to. The control also carries its own Background and Opacity values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Interaction logic for Popup.xaml
    /// </summary>
    public partial class Popup : UserControl
    {
        public Popup()
        {
            this.InitializeComponent();
        }
        #region Background

        /// <summary>
        /// Registered on Popup under the inherited name, so this property keeps its own value with
        /// a default solid black brush. That default brush is one instance, shared by every Popup
        /// that sets no brush of its own.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(
                "Background", 
                typeof(Brush), 
                typeof(Popup), 
                new PropertyMetadata(new SolidColorBrush(Colors.Black)));

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { this.SetValue(BackgroundProperty, value); }
        }
        #endregion
        #region Opacity
        /// <summary>
        /// A separate property from UIElement's opacity, registered on Popup with a default of 0.8.
        /// </summary>
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register(
                "Opacity",
                typeof(double),
                typeof(Popup), 
                new PropertyMetadata(0.8));

        public double Opacity
        {
            get { return (double)this.GetValue(OpacityProperty); }
            set { this.SetValue(OpacityProperty, value); }
        }
        #endregion
        #region PopupHeight
        /// <summary>
        /// Requested size of the content along the vertical axis. Each change recomputes
        /// PopupHeightDifference through OnPopupHeightChanged.
        /// </summary>
        public static readonly DependencyProperty PopupHeightProperty =
            DependencyProperty.Register(
                "PopupHeight",
                typeof(GridLength),
                typeof(Popup), 
                new PropertyMetadata(new GridLength(1, GridUnitType.Auto), OnPopupHeightChanged));

        public GridLength PopupHeight
        {
            get { return (GridLength)this.GetValue(PopupHeightProperty); }
            set { this.SetValue(PopupHeightProperty, value); }
        }
        /// <summary>
        /// WPF calls this only when the value really changes, not for the registered Auto default.
        /// Until OnSizeChanged or Content_OnLoaded runs, the difference stays at its 0* default.
        /// </summary>
        private static void OnPopupHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var popup = (Popup)d;
            popup.SetPopupHeightDifference((GridLength)e.NewValue);
        }
        #endregion
        #region PopupWidth
        public static readonly DependencyProperty PopupWidthProperty =
            DependencyProperty.Register(
                "PopupWidth",
                typeof(GridLength),
                typeof(Popup), 
                new PropertyMetadata(new GridLength(1, GridUnitType.Auto), OnPopupWidthChanged));
        public GridLength PopupWidth
        {
            get { return (GridLength)this.GetValue(PopupWidthProperty); }
            set { this.SetValue(PopupWidthProperty, value); }
        }
        private static void OnPopupWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var popup = (Popup)d;
            popup.SetPopupWidthDifference((GridLength)e.NewValue);
        }
        #endregion
        #region PopupHeightDifference
        /// <summary>
        /// Only the private setter can write this, because it holds the key; outside code can only
        /// read it through PopupHeightDifferenceProperty. It holds half of the leftover height as
        /// computed by CalculateGridLengthDifference.
        /// </summary>
        private static readonly DependencyPropertyKey PopupHeightDifferencePropertyKey =
            DependencyProperty.RegisterReadOnly(
                "PopupHeightDifference",
                typeof(GridLength),
                typeof(Popup), 
                new PropertyMetadata(new GridLength(0.0d, GridUnitType.Star)));

        public static readonly DependencyProperty PopupHeightDifferenceProperty = PopupHeightDifferencePropertyKey.DependencyProperty;
        public GridLength PopupHeightDifference
        {
            get { return (GridLength)GetValue(PopupHeightDifferenceProperty); }
            private set { this.SetValue(PopupHeightDifferencePropertyKey, value); }
        }

        #endregion
        #region PopupWidthDifference
        /// <summary>
        /// Width counterpart of PopupHeightDifferencePropertyKey: read-only from outside and 0*
        /// until first computed.
        /// </summary>
        private static readonly DependencyPropertyKey PopupWidthDifferencePropertyKey =
            DependencyProperty.RegisterReadOnly(
                "PopupWidthDifference",
                typeof(GridLength),
                typeof(Popup), 
                new PropertyMetadata(new GridLength(0.0d, GridUnitType.Star)));

        public static readonly DependencyProperty PopupWidthDifferenceProperty = PopupWidthDifferencePropertyKey.DependencyProperty;
        public GridLength PopupWidthDifference
        {
            get { return (GridLength)GetValue(PopupWidthDifferenceProperty); }
            private set { this.SetValue(PopupWidthDifferencePropertyKey, value); }
        }

        #endregion
        
        /// <summary>
        /// Returns the length for one side: half of whatever the main length leaves free along one
        /// axis. Star input gives a star result; Auto and pixel input give pixels. The 0* start
        /// value is returned only if no branch matches.
        /// </summary>
        private static GridLength CalculateGridLengthDifference(GridLength mainGridLength, double fullAbsoluteLength, double contentAbsoluteLength)
        {
            var gridLengthDifference = new GridLength(0.0d, GridUnitType.Star);
            if (mainGridLength.IsStar)
            {
                // Star values are read as parts of 100. For example, 60* leaves 40, so each side
                // gets 20*, and 20 + 60 + 20 = 100. Values above 100 give a negative length, which
                // the GridLength constructor rejects by throwing.
                gridLengthDifference = new GridLength((100 - mainGridLength.Value) / 2, GridUnitType.Star);
            }
            else if (mainGridLength.IsAuto)
            {
                // Auto uses the content's measured size. A control 600 high with content 400 high
                // gives 100 px per side. Content larger than the control is clamped to 0 so no
                // negative length is built.
                var difference = fullAbsoluteLength - contentAbsoluteLength;
                if (difference < 0)
                {
                    difference = 0;
                }
                gridLengthDifference = new GridLength(difference / 2, GridUnitType.Pixel);
            }
            else if (mainGridLength.IsAbsolute)
            {
                // A fixed pixel request is subtracted from the full size. Width 800 with
                // PopupWidth 500 gives 150 px per side, and anything over 800 gives 0.
                var difference = fullAbsoluteLength - mainGridLength.Value;
                if (difference < 0)
                {
                    difference = 0;
                }
                gridLengthDifference = new GridLength(difference / 2, GridUnitType.Pixel);
            }
            return gridLengthDifference;
        }
        /// <summary>
        /// If Content is not a FrameworkElement (or is null), its height counts as 0. Before
        /// layout, ActualHeight is also 0, so the result is 0 until a later recompute.
        /// </summary>
        private void SetPopupHeightDifference(GridLength mainGridLength)
        {
            var contentControl = this.Content as FrameworkElement;
            this.PopupHeightDifference = CalculateGridLengthDifference(mainGridLength, this.ActualHeight, contentControl?.ActualHeight ?? 0.0d);
        }
        /// <summary>
        /// Same as SetPopupHeightDifference but along the horizontal axis, using ActualWidth.
        /// </summary>
        private void SetPopupWidthDifference(GridLength mainGridLength)
        {
            var contentControl = this.Content as FrameworkElement;
            this.PopupWidthDifference = CalculateGridLengthDifference(mainGridLength, this.ActualWidth, contentControl?.ActualWidth ?? 0.0d);
        }
        /// <summary>
        /// A new control size changes the free space in the Auto and pixel cases, so both axes are
        /// recomputed.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.SetPopupHeightDifference(this.PopupHeight);
            this.SetPopupWidthDifference(this.PopupWidth);
        }
        /// <summary>
        /// The content's ActualHeight and ActualWidth are only known once it has loaded, so both
        /// differences are recomputed here.
        /// </summary>
        private void Content_OnLoaded(object sender, RoutedEventArgs e)
        {
            this.SetPopupHeightDifference(this.PopupHeight);
            this.SetPopupWidthDifference(this.PopupWidth);
        }
    }
}
