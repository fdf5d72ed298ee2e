/*
 * Exposes a Device, a set of ICommand properties and a set of boolean flags as dependency
 * properties so that the owning view can bind them; none of them is read by the code in this
 * class. The one piece of logic, OnSizeChanged, takes the widest desired width of five action
 * buttons and works out how many buttons of that width fit across the new control width, capped
 * between one and six. It then sets btnControl's MinWidth to the even share of the width each of
 * those buttons gets, never less than the widest button. Nothing changes while the widest button
 * measures under 100, such as before the buttons have been measured.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalviNo.Models;

namespace dalviNo.UserControls {
    /// <summary>
    /// Interaction logic for DeviceUC.xaml
    /// </summary>
    public partial class DeviceUC : UserControl {
        /// <summary>
        /// The bound Device is registered without metadata, so it stays null until the owner sets
        /// or binds it.
        /// </summary>
        public static readonly DependencyProperty DeviceProperty = DependencyProperty.Register(nameof(Device), typeof(Device), typeof(DeviceUC));

        /// <summary>
        /// Command properties are registered without metadata, so each is null unless bound, and
        /// this class never executes any of them itself.
        /// </summary>
        public static readonly DependencyProperty OpenActionSelectionCommandProperty = DependencyProperty.Register(nameof(OpenActionSelectionCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty CloseActionSelectionCommandProperty = DependencyProperty.Register(nameof(CloseActionSelectionCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty ToggleFavoriteCommandProperty = DependencyProperty.Register(nameof(ToggleFavoriteCommand), typeof(ICommand), typeof(DeviceUC));

        public static readonly DependencyProperty ShowControlCommandProperty = DependencyProperty.Register(nameof(ShowControlCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty ShowViewerCommandProperty = DependencyProperty.Register(nameof(ShowViewerCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty StartScreenShareCommandProperty = DependencyProperty.Register(nameof(StartScreenShareCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty StopScreenShareCommandProperty = DependencyProperty.Register(nameof(StopScreenShareCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty StartCameraBackCommandProperty = DependencyProperty.Register(nameof(StartCameraBackCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty StopCameraBackCommandProperty = DependencyProperty.Register(nameof(StopCameraBackCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty ShowCaptureCommandProperty = DependencyProperty.Register(nameof(ShowCaptureCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty ShowWebconferenceCommandProperty = DependencyProperty.Register(nameof(ShowWebconferenceCommand), typeof(ICommand), typeof(DeviceUC));

        public static readonly DependencyProperty MouseDownCommandProperty = DependencyProperty.Register(nameof(MouseDownCommand), typeof(ICommand), typeof(DeviceUC));
        public static readonly DependencyProperty MouseUpCommandProperty = DependencyProperty.Register(nameof(MouseUpCommand), typeof(ICommand), typeof(DeviceUC));

        /// <summary>
        /// Every boolean flag defaults to false through its metadata, so a control with no bindings
        /// starts with all flags off.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsDeviceSelectedProperty = DependencyProperty.Register(nameof(IsDeviceSelected), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsSearchActiveProperty = DependencyProperty.Register(nameof(IsSearchActive), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsViewerVisibleProperty = DependencyProperty.Register(nameof(IsViewerVisible), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsScreenShareVisibleProperty = DependencyProperty.Register(nameof(IsScreenShareVisible), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsCameraBackVisibleProperty = DependencyProperty.Register(nameof(IsCameraBackVisible), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsCaptureVisibleProperty = DependencyProperty.Register(nameof(IsCaptureVisible), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsWebconferenceVisibleProperty = DependencyProperty.Register(nameof(IsWebconferenceVisible), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));

        public static readonly DependencyProperty AreActionButtonsEnabledProperty = DependencyProperty.Register(nameof(AreActionButtonsEnabled), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsScreenShareEnabledProperty = DependencyProperty.Register(nameof(IsScreenShareEnabled), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsCameraBackEnabledProperty = DependencyProperty.Register(nameof(IsCameraBackEnabled), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsCaptureEnabledProperty = DependencyProperty.Register(nameof(IsCaptureEnabled), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsScreenShareActiveProperty = DependencyProperty.Register(nameof(IsScreenShareActive), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));
        public static readonly DependencyProperty IsCameraBackActiveProperty = DependencyProperty.Register(nameof(IsCameraBackActive), typeof(bool), typeof(DeviceUC),
            new PropertyMetadata(false));

        /// <summary>
        /// The type is written fully qualified. CLR wrappers like this one must only call GetValue
        /// and SetValue, because bindings and styles set the value through the dependency property
        /// and skip the wrapper.
        /// </summary>
        public dalviNo.Models.Device Device {
            get => (dalviNo.Models.Device)GetValue(DeviceProperty);
            set => SetValue(DeviceProperty, value);
        }

        public ICommand OpenActionSelectionCommand {
            get => (ICommand)GetValue(OpenActionSelectionCommandProperty);
            set => SetValue(OpenActionSelectionCommandProperty, value);
        }
        public ICommand CloseActionSelectionCommand {
            get => (ICommand)GetValue(CloseActionSelectionCommandProperty);
            set => SetValue(CloseActionSelectionCommandProperty, value);
        }
        public ICommand ToggleFavoriteCommand {
            get => (ICommand)GetValue(ToggleFavoriteCommandProperty);
            set => SetValue(ToggleFavoriteCommandProperty, value);
        }

        public ICommand ShowControlCommand {
            get => (ICommand)GetValue(ShowControlCommandProperty);
            set => SetValue(ShowControlCommandProperty, value);
        }
        public ICommand ShowViewerCommand {
            get => (ICommand)GetValue(ShowViewerCommandProperty);
            set => SetValue(ShowViewerCommandProperty, value);
        }
        public ICommand StartScreenShareCommand {
            get => (ICommand)GetValue(StartScreenShareCommandProperty);
            set => SetValue(StartScreenShareCommandProperty, value);
        }
        public ICommand StopScreenShareCommand {
            get => (ICommand)GetValue(StopScreenShareCommandProperty);
            set => SetValue(StopScreenShareCommandProperty, value);
        }
        public ICommand StartCameraBackCommand {
            get => (ICommand)GetValue(StartCameraBackCommandProperty);
            set => SetValue(StartCameraBackCommandProperty, value);
        }
        public ICommand StopCameraBackCommand {
            get => (ICommand)GetValue(StopCameraBackCommandProperty);
            set => SetValue(StopCameraBackCommandProperty, value);
        }
        public ICommand ShowCaptureCommand {
            get => (ICommand)GetValue(ShowCaptureCommandProperty);
            set => SetValue(ShowCaptureCommandProperty, value);
        }
        public ICommand ShowWebconferenceCommand {
            get => (ICommand)GetValue(ShowWebconferenceCommandProperty);
            set => SetValue(ShowWebconferenceCommandProperty, value);
        }

        public ICommand MouseDownCommand {
            get => (ICommand)GetValue(MouseDownCommandProperty);
            set => SetValue(MouseDownCommandProperty, value);
        }
        public ICommand MouseUpCommand {
            get => (ICommand)GetValue(MouseUpCommandProperty);
            set => SetValue(MouseUpCommandProperty, value);
        }

        public bool IsLoading {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }
        public bool IsDeviceSelected {
            get => (bool)GetValue(IsDeviceSelectedProperty);
            set => SetValue(IsDeviceSelectedProperty, value);
        }
        public bool IsSearchActive {
            get => (bool)GetValue(IsSearchActiveProperty);
            set => SetValue(IsSearchActiveProperty, value);
        }
        public bool IsViewerVisible {
            get => (bool)GetValue(IsViewerVisibleProperty);
            set => SetValue(IsViewerVisibleProperty, value);
        }
        public bool IsScreenShareVisible {
            get => (bool)GetValue(IsScreenShareVisibleProperty);
            set => SetValue(IsScreenShareVisibleProperty, value);
        }
        public bool IsCameraBackVisible {
            get => (bool)GetValue(IsCameraBackVisibleProperty);
            set => SetValue(IsCameraBackVisibleProperty, value);
        }
        public bool IsCaptureVisible {
            get => (bool)GetValue(IsCaptureVisibleProperty);
            set => SetValue(IsCaptureVisibleProperty, value);
        }
        public bool IsWebconferenceVisible {
            get => (bool)GetValue(IsWebconferenceVisibleProperty);
            set => SetValue(IsWebconferenceVisibleProperty, value);
        }

        public bool AreActionButtonsEnabled {
            get => (bool)GetValue(AreActionButtonsEnabledProperty);
            set => SetValue(AreActionButtonsEnabledProperty, value);
        }

        public bool IsScreenShareEnabled {
            get => (bool)GetValue(IsScreenShareEnabledProperty);
            set => SetValue(IsScreenShareEnabledProperty, value);
        }
        public bool IsCameraBackEnabled {
            get => (bool)GetValue(IsCameraBackEnabledProperty);
            set => SetValue(IsCameraBackEnabledProperty, value);
        }
        public bool IsCaptureEnabled {
            get => (bool)GetValue(IsCaptureEnabledProperty);
            set => SetValue(IsCaptureEnabledProperty, value);
        }

        public bool IsScreenShareActive {
            get => (bool)GetValue(IsScreenShareActiveProperty);
            set => SetValue(IsScreenShareActiveProperty, value);
        }
        public bool IsCameraBackActive {
            get => (bool)GetValue(IsCameraBackActiveProperty);
            set => SetValue(IsCameraBackActiveProperty, value);
        }

        /// <summary>
        /// InitializeComponent loads the XAML and creates the named buttons that OnSizeChanged
        /// reads.
        /// </summary>
        public DeviceUC() {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on each size change of the control. Because it reads DesiredSize, it sees the
        /// buttons' sizes from the last measure pass, not from the new layout.
        /// </summary>
        void OnSizeChanged(object sender, SizeChangedEventArgs e) {
            // This is the widest of the five action buttons' desired widths, rounded up to a whole
            // number. btnControl, whose width is set below, is not part of this maximum.
            var maxActionButtonWidth = Math.Ceiling(Enumerable.Max([
                btnViewer.DesiredSize.Width,
                btnScreenShare.DesiredSize.Width,
                btnCameraBack.DesiredSize.Width,
                btnCapture.DesiredSize.Width,
                btnWebconference.DesiredSize.Width
                ]));

            // Below 100 the method does nothing, which covers buttons that are not yet measured
            // and report a desired width of zero. In that case btnControl keeps its last MinWidth.
            if (maxActionButtonWidth >= 100) {
                // First guess at how many buttons fit, ignoring spacing. For example, a new width
                // of 450 with a widest button of 110 gives floor(4.09) = 4.
                var maxActionButtonCount = Math.Floor(e.NewSize.Width / maxActionButtonWidth);

                // The count is kept between 1 and 6. A width narrower than one button still gives
                // 1, so the division below never divides by zero.
                if (maxActionButtonCount == 0)
                    maxActionButtonCount = 1;
                else if (maxActionButtonCount > 6)
                    maxActionButtonCount = 6;

                double calculatedActionButtonWidth;
                // Lowers the count until the share per button is at least the widest button. The
                // continue jumps to the while test, which repeats the loop because the share is
                // still too small.
                do {
                    // Share per button after subtracting 10 plus 8 for each counted button,
                    // floored. For 450 and 4 this is floor((450 - 42) / 4) = 102, under 110, so
                    // the count drops to 3 and the share becomes floor((450 - 34) / 3) = 138.
                    calculatedActionButtonWidth = Math.Floor((e.NewSize.Width - (10 + 8 * maxActionButtonCount)) / maxActionButtonCount);

                    if (calculatedActionButtonWidth < maxActionButtonWidth) {
                        if (maxActionButtonCount > 1) {
                            maxActionButtonCount--;
                            continue;
                        }

                        // When a single button still does not fit, the share is raised to the
                        // widest button itself, which ends the loop. For example, a width of 90
                        // with a widest button of 100 gives 72 first and then 100.
                        calculatedActionButtonWidth = maxActionButtonWidth;
                    }
                } while (calculatedActionButtonWidth < maxActionButtonWidth);

                // Only btnControl's MinWidth is set, to the final share, which is 138 in the 450
                // example. With a width of 2000 and a widest button of 100, the count is capped at
                // 6 and the share is floor(1942 / 6) = 323.
                btnControl.MinWidth = calculatedActionButtonWidth;
            }
        }
    }
}
