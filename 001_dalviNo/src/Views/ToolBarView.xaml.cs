using dalviNo.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace dalviNo.Views
{
    public partial class ToolBarView : Window, INotifyPropertyChanged
    {
        private bool m_IsControlOnScreenTop;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// True while the toolbar is snapped to the top edge of the working area.
        /// GetVerticalScreenPosition sets it, and the popup placement reads it.
        /// </summary>
        public bool IsControlOnScreenTop
        {
            get => this.m_IsControlOnScreenTop;
            set
            {
                this.m_IsControlOnScreenTop = value;
                this.OnPropertyChanged(nameof(IsControlOnScreenTop));
            }
        }

        public ToolBarView()
        {
            FontFamily = (System.Windows.Media.FontFamily) this.FindResource("ProximaNovaRegular");
            this.InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            // -32000.0 in either coordinate means no position has been stored yet. Both
            // coordinates must be set before the stored position is used.
            if (Properties.Settings.Default.ToolBarLeft != -32000.0 && Properties.Settings.Default.ToolBarTop != -32000.0)
            {
                this.Left = Properties.Settings.Default.ToolBarLeft;
                this.Top = Properties.Settings.Default.ToolBarTop;
            }
            else
            {
                this.Left = 0.0;
                this.Top = 0.0;
            }
            // The Loaded event simply hides the toolbar window
            // The window is moved to the final position and made visible in the OnContentRendered event
            this.Loaded += new RoutedEventHandler(this.ToolBarView_Loaded);
        }

        /// <summary>
        /// The DataContext must be a ToolBarViewModel here, or the cast yields null and this line
        /// throws.
        /// </summary>
        private void ToolBarView_Loaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ToolBarViewModel).WindowVisibility = Visibility.Hidden;
        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The first layout pass reports a zero previous size. Recentering from that would
            // shift the window by half its new width.
            if (e.PreviousSize.Width == 0.0 || e.PreviousSize.Height == 0.0)
            {
                return;
            }
            
            var currentScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            var scaleY = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY;
            
            // The window stays snapped to the same edge as its height changes. At the bottom edge,
            // Top moves so the bottom stays flush.
            this.Top = GetVerticalScreenPosition(currentScreen, scaleY, e.NewSize.Height);
            // Keeps the horizontal center fixed. For example, growing from 400 to 500 wide moves
            // Left by -50.
            this.Left = this.Left + e.PreviousSize.Width / 2 - e.NewSize.Width / 2;
        }
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            var currentScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);

           // Set the position before making the window visible to avoid visible moving/repositioning
           // It has to be done now at this point, because some sizes of the window are only finally calculated now by WPF

            var scaleFactors = System.Windows.Media.VisualTreeHelper.GetDpi(this);

            // WPF uses "Device independent Units", so the positions below are calculated with them as well


            // If already moved in the past and stored to the settings, move it to the stored position
            if (Properties.Settings.Default.ToolBarLeft != -32000.0 && Properties.Settings.Default.ToolBarTop != -32000.0)
            {
                this.Left = Properties.Settings.Default.ToolBarLeft;
                this.Top = Properties.Settings.Default.ToolBarTop;
            }
            else // Move it to the top center if nothing is stored yet
            {
                // WorkingArea is in physical pixels, so it is divided by the DPI scale to get WPF
                // units. At scale 1.5, a 2880 px wide area is 1920 units wide, so a 400-wide bar
                // gets Left 760.
                this.Left = (currentScreen.WorkingArea.Left / scaleFactors.DpiScaleX) + ((currentScreen.WorkingArea.Width / scaleFactors.DpiScaleX) - this.Width) / 2;
                this.Top = currentScreen.WorkingArea.Top / scaleFactors.DpiScaleY;
            }
            // Must run after Left and Top are assigned, because it reads Top to pick the edge to
            // snap to.
            this.Top = GetVerticalScreenPosition(currentScreen, scaleFactors.DpiScaleY, this.Height);
            this.Left = GetHorizontalScreenPosition_CompleteWindowIsVisible(currentScreen, scaleFactors.DpiScaleY);

            // Calculate the popups once here after content rendering is complete
            // Will only be calculated again after moving the whole window (MouseDown)
            CalculatePopupPositions(scaleFactors.DpiScaleX);

            // Make the window visible now that it is placed anywhere inside
            (this.DataContext as ToolBarViewModel).WindowVisibility = Visibility.Visible;
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove returns only after the mouse button is released, so the snapping below
            // applies to the final drop position.
            this.DragMove();
            var currentScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            var scaleFactor = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            this.Top = GetVerticalScreenPosition(currentScreen, scaleFactor.DpiScaleY, this.Height);
            this.Left = GetHorizontalScreenPosition_CompleteWindowIsVisible(currentScreen, scaleFactor.DpiScaleX);
            // Must follow GetVerticalScreenPosition, which updates IsControlOnScreenTop for the
            // popup direction.
            CalculatePopupPositions(scaleFactor.DpiScaleX);

            // Store the new position for the next startup
            this.StorePosition();
        }
        private void CalculatePopupPositions(double scaleX)
        {
            // Audio Button Popup

            // Get the button and the parent component
            System.Windows.UIElement buttonParent = System.Windows.Media.VisualTreeHelper.GetParent(AudioButton) as System.Windows.UIElement;

            // Get the button position relative to the parent
            Point pointRelativeToParent = AudioButton.TranslatePoint(new Point(0, AudioButton.Height), buttonParent);

            // Set the placement of the popup depending on whether the control panel is at the top or bottom of the screen
            double topPlacement = this.IsControlOnScreenTop
                ? AudioButton.Height * scaleX
                : -AudioPopup.Height * scaleX;

            // Set the placement of the popup to the correct position
            CustomPopupPlacement placementAudio = new CustomPopupPlacement(
                    new Point((pointRelativeToParent.X - 1) * scaleX, topPlacement),
                    PopupPrimaryAxis.None
                )
                ;
            this.AudioPopup.Placement = PlacementMode.Custom;
            // The callback returns the placement captured at calculation time. It ignores the
            // sizes WPF passes in.
            this.AudioPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new CustomPopupPlacement[] { placementAudio };

            // Camera Button Popup

            // Get the button and the parent component
            System.Windows.UIElement cameraButtonParent = System.Windows.Media.VisualTreeHelper.GetParent(this.CameraButton) as System.Windows.UIElement;

            // Get the button position relative to the parent
            Point pointRelativeToParentCamera = this.CameraButton.TranslatePoint(new Point(0, 0), cameraButtonParent);

            // Set the placement of the popup depending on whether the control panel is at the top or bottom of the screen
            double topPlacementCamera = this.IsControlOnScreenTop
                ? this.CameraButton.Height * scaleX
                : -CameraPopup.Height * scaleX;

            // Set the placement of the popup to the correct position
            CustomPopupPlacement placementCamera = new CustomPopupPlacement(
                    new Point((pointRelativeToParentCamera.X - 1) * scaleX, topPlacementCamera),
                    PopupPrimaryAxis.None
                )
                ;
            this.CameraPopup.Placement = PlacementMode.Custom;
            // Same capture rule as the audio popup: the offset only changes when
            // CalculatePopupPositions runs again.
            this.CameraPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new CustomPopupPlacement[] { placementCamera };
        }

        /// <summary>
        /// Snaps to the top edge if Top is at or above the midpoint, otherwise to the bottom edge.
        /// Example: area top 0, height 1080, window 80 high, scale 1 gives a threshold of 500. Top
        /// 500 snaps to 0, and Top 501 snaps to 1000.
        /// </summary>
        public double GetVerticalScreenPosition(System.Windows.Forms.Screen currentScreen, double scaleY,  double currentHeight)
        {
            var screen_top = currentScreen.WorkingArea.Top / scaleY;
            this.IsControlOnScreenTop = this.Top <= screen_top +  ((currentScreen.WorkingArea.Height / scaleY) - currentHeight) / 2;
            if (this.IsControlOnScreenTop)
                return screen_top;
            return currentScreen.WorkingArea.Bottom / scaleY - currentHeight;
        }
        /// <summary>
        /// Clamps Left so the whole window width stays inside the working area. Values already
        /// inside are returned unchanged.
        /// </summary>
        private double GetHorizontalScreenPosition_CompleteWindowIsVisible(System.Windows.Forms.Screen currentScreen, double scaleX)
        {
            var screen_left = currentScreen.WorkingArea.Left / scaleX;
            var screen_right = currentScreen.WorkingArea.Right / scaleX - this.Width;
            if (this.Left < screen_left)
                return screen_left;
            if (this.Left > screen_right)
                return screen_right;
            return this.Left;
        }

        /// <summary>
        /// Saves immediately, so the constructor and OnContentRendered reuse this position on the
        /// next startup.
        /// </summary>
        private void StorePosition()
        {
            Properties.Settings.Default.ToolBarTop = this.Top;
            Properties.Settings.Default.ToolBarLeft = this.Left;
            Properties.Settings.Default.Save();
        }
    }
}
