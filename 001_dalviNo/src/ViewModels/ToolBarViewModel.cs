/*
 * Drives a floating toolbar for a screen-share session on a connected device. Bound properties
 * hold the state of each button, and each command sends one device request; on failure it logs and
 * shows a warning toast. The constructor hands UpdateCommandsAndIcons and an interval to a Polling
 * object, and that method pulls the pause state, the window list and, for CVB devices, volume,
 * mute, shutter and framing back into those properties. A ToolBarEvent reveals the camera
 * controls, static dialog events hide and restore the toolbar, and a DispatcherTimer tells short
 * presses of the two preset buttons from long ones. Close detaches the aggregator events and hands
 * cleanup to the tool bar service, while ClosingWindow stops the timer and polling and unhooks the
 * static events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Notifications.Wpf.Core;
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using dalviNo.Common;
using dalviNo.Events;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Controls;
using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.Properties;

namespace dalviNo.ViewModels;

public class ToolBarViewModel : BindableBase
{
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Exposes the polling object through its interface to other code in the assembly. It is the
    /// same instance that StartPolling and StopPolling drive.
    /// </summary>
    internal IPolling Polling => m_polling;

    #region binding
    /// <summary>
    /// Icon and tooltip of the pause button. UpdateCommandsAndIcons switches both together to the
    /// play variants only while a share is running and paused, so a stopped share shows the pause
    /// variants.
    /// </summary>
    public string TogglePauseIcon
    {
        get => m_togglePauseIcon;
        set { SetProperty(ref m_togglePauseIcon, value); }
    }

    public string TogglePauseToolTip
    {
        get => m_togglePauseToolTip;
        set { SetProperty(ref m_togglePauseToolTip, value); }
    }

    /// <summary>
    /// Set only by the WindowVisibility setter, which keeps it and RoomDisplayButtonVisibility
    /// opposite each time the toolbar is shown.
    /// </summary>
    public Visibility PauseButtonVisibility
    {
        get => m_pauseButtonVisibility;
        set { SetProperty(ref m_pauseButtonVisibility, value); }
    }

    public Visibility RoomDisplayButtonVisibility
    {
        get => m_roomDisplayButtonVisibility;
        set { SetProperty(ref m_roomDisplayButtonVisibility, value); }
    }

    /// <summary>
    /// Speaker mute, mic mute and shutter flags are written by their button handlers after a
    /// successful device call, and polls overwrite them with the state the device reports.
    /// </summary>
    public bool IsSpeakerMuted
    {
        get => m_isSpeakerMuted;
        set { SetProperty(ref m_isSpeakerMuted, value); }
    }

    /// <summary>
    /// Writing this property sends SetMasterVolume only when the value actually changed and the
    /// write did not come from a poll.
    /// </summary>
    public int SpeakerVolume
    {
        get => m_SpeakerVolume;
        set
        {
            // Due to the slider control being bound to this property, it won't update periodically because a user is only able to enter whole numbers.
            // However, in case the display has detected an internal change, we need to know so it doesn't accidentally overwrite, so there's an extra flag passed that we check here.
            if (SetProperty(ref m_SpeakerVolume, value) && !m_volumeHasBeenChangedOnDevice)
            {
                // SetProperty has already stored and announced the new value at this point. On
                // failure the slider keeps showing it until a poll finds a different device volume
                // and writes that back.
                CommResults commResult = m_device.Commands.SetMasterVolume(m_device, value);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(SpeakerVolume)}: Failed to set master volume (Error: {Communicator.GetError(commResult)})");

                    m_notificationManager.ShowAsync(
                        new()
                        {
                            Message = string.Format(Resources.screen_share__controls__error__device_communication, "Set Master Volume"),
                            Type = NotificationType.Warning
                        });
                    return;
                }
            }
        }
    }

    public bool IsMicMuted
    {
        get => m_isMicMuted;
        set { SetProperty(ref m_isMicMuted, value); }
    }

    public bool IsCameraShutterClosed
    {
        get => m_isCameraShutterClosed;
        set { SetProperty(ref m_isCameraShutterClosed, value); }
    }

    /// <summary>
    /// Holds five entries built in the constructor: index 0 is side-by-side and 1 to 4 are the
    /// device windows. UpdateWindowButtons rewrites the names and enabled flags of entries 1 to 4
    /// in place. The list itself is only assigned in the constructor.
    /// </summary>
    public BindingList<MelnotroWindowCbItem> MelnotroWindowCbItems
    {
        get => m_melnotroWindowCbItems;
        set { SetProperty(ref m_melnotroWindowCbItems, value); }
    }

    /// <summary>
    /// UpdateWindowButtons sets this to the fullscreen window's Id plus one, or to 0 when no window
    /// is fullscreen. For example, window Id 2 fullscreen gives index 3, the yellow entry. The
    /// setter only stores the value; device actions come from SelectionChangedCommand.
    /// </summary>
    public int SelectedWindowIndex
    {
        get => m_selectedWindowIndex;
        set { SetProperty(ref m_selectedWindowIndex, value); }
    }

    /// <summary>
    /// A request to show the toolbar becomes Collapsed while DialogServiceExtensions reports an
    /// open dialog. Otherwise, showing the toolbar also sets the pause and room-display buttons and
    /// minimizes the main window. Hidden and Collapsed requests pass through unchanged.
    /// </summary>
    public Visibility WindowVisibility
    {
        get => m_windowVisibility;
        set
        {
            if (value == Visibility.Visible)
            {
                if (DialogServiceExtensions.IsDialogOpen)
                {
                    // DialogClosed requests Visible again once a dialog closes, which runs this
                    // check once more.
                    value = Visibility.Collapsed;
                }
                else
                {
                    // Pause and room-display buttons are mutually exclusive: the room display is
                    // camera back's (its session shows it), pause is offered otherwise. A null
                    // service counts as not active.
                    PauseButtonVisibility = (m_toolBarService != null && m_toolBarService.IsCameraBackActive) ? Visibility.Collapsed : Visibility.Visible;
                    RoomDisplayButtonVisibility = (m_toolBarService != null && m_toolBarService.IsCameraBackActive) ? Visibility.Visible : Visibility.Collapsed;

                    // Showing the toolbar and minimizing the main window happen together.
                    // ShowMainWindowCommand and ClosingWindow return the main window to Normal.
                    Application.Current?.MainWindow?.SetWindowState(WindowState.Minimized);
                }
            }

            SetProperty(ref m_windowVisibility, value);
        }
    }

    public Visibility ControlsBarVisibility
    {
        get => m_controlsBarVisibility;
        set { SetProperty(ref m_controlsBarVisibility, value); }
    }

    public Visibility MelnotroWindowsControlVisibility
    {
        get => m_melnotroWindowsControlVisibility;
        set { SetProperty(ref m_melnotroWindowsControlVisibility, value); }
    }

    public double BorderBackgroundOpacity
    {
        get => m_borderBackgroundOpacity;
        set { SetProperty(ref m_borderBackgroundOpacity, value); }
    }

    public bool IsAudioPopupOpen
    {
        get => m_isAudioPopupOpen;
        set { SetProperty(ref m_isAudioPopupOpen, value); }
    }

    public bool IsCameraPopupOpen
    {
        get => m_isCameraPopupOpen;
        set { SetProperty(ref m_isCameraPopupOpen, value); }
    }

    /// <summary>
    /// Computed from the device type on every read. It raises no change notification, so bindings
    /// read it once per evaluation.
    /// </summary>
    public Visibility VideobarControlsVisibility => m_device.DevType == DeviceType.CVB ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Starts Collapsed and is only ever set to Visible, by OnToolBarEvent. While it is Visible,
    /// each poll also reads mic mute, the shutter and framing.
    /// </summary>
    public Visibility CameraControlsVisibility
    {
        get => m_cameraControlsVisibility;
        set { SetProperty(ref m_cameraControlsVisibility, value); }
    }

    /// <summary>
    /// ManualButtonClicked, AutoButtonClicked and a poll that reads Manual or AutoFrame each leave
    /// exactly one of these two flags true. Other framing methods read by a poll leave both as they
    /// were.
    /// </summary>
    public bool IsManualCameraControlVisible
    {
        get => m_isManualCameraControlVisible;
        set { SetProperty(ref m_isManualCameraControlVisible, value); }
    }

    public bool IsAutoCameraControlVisible
    {
        get => m_isAutoCameraControlVisible;
        set { SetProperty(ref m_isAutoCameraControlVisible, value); }
    }

    /// <summary>
    /// The toggle handlers and the poll keep this flag and IsSpeakerTrackingActive from both being
    /// true, matching the single FramingType value that is sent or read.
    /// </summary>
    public bool IsAutoFramingActive
    {
        get => m_isAutoFramingActive;
        set { SetProperty(ref m_isAutoFramingActive, value); }
    }

    public bool IsSpeakerTrackingActive
    {
        get => m_isSpeakerTrackingActive;
        set { SetProperty(ref m_isSpeakerTrackingActive, value); }
    }

    /// <summary>
    /// Copied from the tool bar service on each UpdateCommandsAndIcons call.
    /// </summary>
    public bool IsRunning
    {
        get => m_isRunning;
        set { SetProperty(ref m_isRunning, value); }
    }

    /// <summary>
    /// Each command property builds a new DelegateCommand on every read. None of them is given a
    /// CanExecute condition, so each can always execute.
    /// </summary>
    public ICommand ToggleVisibilityCommand => new DelegateCommand(ToggleVisibilityClicked);

    public ICommand StopCommand => new DelegateCommand(Stop);

    public ICommand TogglePauseCommand => new DelegateCommand(TogglePause);

    public ICommand ToggleRoomDisplayCommand => new DelegateCommand(ToggleRoomDisplay);

    public ICommand SwitchSourceCommand => new DelegateCommand(SwitchSource);

    /// <summary>
    /// Touches no instance state. It restores the main window that WindowVisibility minimizes.
    /// </summary>
    public static ICommand ShowMainWindowCommand => new DelegateCommand(() => { Application.Current?.MainWindow?.SetWindowState(WindowState.Normal); });

    public ICommand SelectionChangedCommand => new DelegateCommand(() =>
                                                                   {
                                                                       // The combo box reports -1 when nothing is selected.
                                                                       // Index 0 is side-by-side and 1 to 4 are the four
                                                                       // windows, matching the order of MelnotroWindowCbItems.
                                                                       if (SelectedWindowIndex >= 0)
                                                                       {
                                                                           MelnotroWindowCbItems[SelectedWindowIndex].ClickCommand?.Execute(null);
                                                                       }
                                                                   });

    public ICommand AudioPopupCommand => new DelegateCommand(AudioPopupButtonClicked);

    public ICommand SpeakerButtonCommand => new DelegateCommand(SpeakerButtonClicked);

    public ICommand MicButtonCommand => new DelegateCommand(MicButtonClicked);

    public ICommand CameraButtonCommand => new DelegateCommand(CameraButtonClicked);

    public ICommand CameraPopupCommand => new DelegateCommand(CameraPopupButtonClicked);

    public ICommand ManualButtonCommand => new DelegateCommand(ManualButtonClicked);

    public ICommand AutoButtonCommand => new DelegateCommand(AutoButtonClicked);

    public ICommand StartCameraUpCommand => new DelegateCommand(StartCameraUp);

    public ICommand StartCameraRightCommand => new DelegateCommand(StartCameraRight);

    public ICommand StartCameraDownCommand => new DelegateCommand(StartCameraDown);

    public ICommand StartCameraLeftCommand => new DelegateCommand(StartCameraLeft);

    public ICommand StopCameraMoveCommand => new DelegateCommand(StopCameraMove);

    public ICommand StartCameraZoomTeleCommand => new DelegateCommand(StartCameraZoomTele);

    public ICommand StopCameraZoomTeleCommand => new DelegateCommand(StopCameraZoomTele);

    public ICommand StartCameraZoomWideCommand => new DelegateCommand(StartCameraZoomWide);

    public ICommand StopCameraZoomWideCommand => new DelegateCommand(StopCameraZoomWide);

    public ICommand Preset1MouseDownCommand => new DelegateCommand(Preset1MouseDown);

    public ICommand Preset1MouseUpCommand => new DelegateCommand(Preset1MouseUp);

    public ICommand Preset2MouseDownCommand => new DelegateCommand(Preset2MouseDown);

    public ICommand Preset2MouseUpCommand => new DelegateCommand(Preset2MouseUp);

    public ICommand PresetHomeCommand => new DelegateCommand(PresetHomeButtonClicked);

    public ICommand ToggleAutoFramingCommand => new DelegateCommand(ToggleAutoFramingClicked);

    public ICommand ToggleSpeakerTrackingCommand => new DelegateCommand(ToggleSpeakerTrackingClicked);

    public ICommand ClosingCommand => new DelegateCommand(ClosingWindow);
    #endregion

    #region fields
    /// <summary>
    /// Each timer tick adds LONG_PRESSED_INTERVAL to m_longPressedTime. Five ticks, 1000 ms, reach
    /// LONG_PRESSED_TIME and store the preset.
    /// </summary>
    private const int LONG_PRESSED_TIME = 1000;  // ms
    private const int LONG_PRESSED_INTERVAL = 200;  // ms

    // Services
    private readonly IToolBarService m_toolBarService;
    private readonly IDialogService m_dialogService;
    private readonly INotificationManager m_notificationManager;
    private readonly IEventAggregator m_eventAggregator;

    private readonly Device m_device;
    private readonly Polling m_polling;

    /// <summary>
    /// One timer serves both preset buttons. m_preset1Pressed tells the tick handler which preset a
    /// long press stores.
    /// </summary>
    private readonly DispatcherTimer m_buttonPressedTimer;
    private bool m_preset1Pressed;

    /// <summary>
    /// Milliseconds counted by timer ticks during the current press. The mouse-up handlers read it
    /// to decide whether to recall, then reset it to 0.
    /// </summary>
    private int m_longPressedTime;
    /// <summary>
    /// Set to true by Stop and changed otherwise only by the stop dialog's callback. While it is
    /// true, DialogClosed leaves the toolbar hidden.
    /// </summary>
    private bool m_executeStop;
    /// <summary>
    /// UpdateWindowButtons writes this from the device's window list, and
    /// ShowMelnotroWindowsSideBySide reads it to know which window to return to Normal.
    /// </summary>
    private byte m_fullScreenWindowIndex = 255;  // 255 = Invalid/Unknown

    // Variables for binding
    private string m_togglePauseIcon = Icons.icon_v3_pause;  // default icon
    private string m_togglePauseToolTip = Resources.screen_share__controls__pause;  // default tooltip
    /// <summary>
    /// True until the first poll that reads the volume from the device. While it is
    /// true the setter does not send.
    /// </summary>
    private bool m_volumeHasBeenChangedOnDevice = true;
    /// <summary>
    /// Shown until the first poll. If the device also reports 50, the poll leaves the property
    /// untouched.
    /// </summary>
    private int m_SpeakerVolume = 50;
    private double m_borderBackgroundOpacity = 0.9;
    private Visibility m_pauseButtonVisibility;
    private Visibility m_roomDisplayButtonVisibility;
    private bool m_isSpeakerMuted;
    private bool m_isMicMuted;
    private bool m_isCameraShutterClosed;
    private BindingList<MelnotroWindowCbItem> m_melnotroWindowCbItems;
    private int m_selectedWindowIndex;
    private Visibility m_windowVisibility;
    /// <summary>
    /// Defaults to Visibility.Visible, the enum's zero value, which pairs with the 0.9 opacity
    /// default above.
    /// </summary>
    private Visibility m_controlsBarVisibility;
    private Visibility m_melnotroWindowsControlVisibility;
    private bool m_isAudioPopupOpen;
    private bool m_isCameraPopupOpen;
    private Visibility m_cameraControlsVisibility = Visibility.Collapsed;
    private bool m_isManualCameraControlVisible = true;
    private bool m_isAutoCameraControlVisible;
    private bool m_isAutoFramingActive;
    private bool m_isSpeakerTrackingActive;
    private bool m_isRunning;
    #endregion

    #region constructor
    /// <summary>
    /// Marked obsolete as an error, so compiled code cannot call it; the obsolete message reserves
    /// it for DesignInstance. In design mode it fills m_device with fixed values so device-bound
    /// properties have something to read. Outside design mode m_device stays null.
    /// </summary>
    [Obsolete("Use only for DesignInstance", true)]
    public ToolBarViewModel()
    {
        if (DesignerProperties.GetIsInDesignMode(new()))
        {
            m_device = new("12345678", "V1.50f", "CVB", string.Empty, "Test with a very very very long name", IPAddress.Loopback, IPAddress.Loopback, null);
        }
    }

    /// <summary>
    /// Subscribes to the aggregator events, builds the window combo items, creates and starts
    /// polling, prepares the long-press timer and hooks the static dialog events. pollingTimeMs,
    /// 1000 by default, becomes the polling interval.
    /// </summary>
    public ToolBarViewModel(Device device, IToolBarService toolBarService, IDialogService dialogService, INotificationManager notificationManager, IEventAggregator eventAggregator, int pollingTimeMs = 1000)
    {
        m_device = device;
        m_toolBarService = toolBarService;
        m_dialogService = dialogService;
        m_notificationManager = notificationManager;
        m_eventAggregator = eventAggregator;

        // Register events
        m_eventAggregator.GetEvent<ToolBarEvent>().Subscribe(OnToolBarEvent);
        m_eventAggregator.GetEvent<ScreenShareSettingChangedEvent>().Subscribe(OnScreenShareSettingChanged);

        // The entry order is fixed because SelectionChangedCommand and UpdateWindowButtons index
        // into this list, so entry i (1 to 4) targets device window i - 1. Only the side-by-side
        // entry gets a name and enabled flag here; the first window update fills in the rest.
        MelnotroWindowCbItems =
        [
            new()
            {
                Name = Resources.screen_share__controls__side_by_side,
                Color = Colors.Gray_100,
                Icon = Icons.icon_v3_minimize,
                ClickCommand = new DelegateCommand(ShowMelnotroWindowsSideBySide),
                IsEnabled = true
            },
            new()
            {
                Color = Colors.Melnotro_Window_Red,
                ClickCommand = new DelegateCommand(() => SetMelnotroWindowFullScreen(0))
            },
            new()
            {
                Color = Colors.Melnotro_Window_Green,
                ClickCommand = new DelegateCommand(() => SetMelnotroWindowFullScreen(1))
            },
            new()
            {
                Color = Colors.Melnotro_Window_Yellow,
                ClickCommand = new DelegateCommand(() => SetMelnotroWindowFullScreen(2))
            },
            new()
            {
                Color = Colors.Melnotro_Window_Blue,
                ClickCommand = new DelegateCommand(() => SetMelnotroWindowFullScreen(3))
            }
        ];

        // UpdateCommandsAndIcons is passed in alongside StartPolling and StopPolling. m_polling
        // must be assigned before the StartPolling call below, because StartPolling reaches it
        // through a null-conditional and does nothing while it is null.
        m_polling = new(nameof(ToolBarViewModel),
                        StartPolling,
                        StopPolling,
                        m_device,
                        null,
                        UpdateCommandsAndIcons,
                        TimeSpan.FromMilliseconds(pollingTimeMs));
        StartPolling();

        // Long pressed detection:
        m_buttonPressedTimer = new() { Interval = TimeSpan.FromMilliseconds(LONG_PRESSED_INTERVAL) };
        m_buttonPressedTimer.Tick += Timer_LongPressedEvent;

        // These are static events, so they keep this instance subscribed and reachable until
        // ClosingWindow removes both handlers.
        DialogServiceExtensions.DialogOpened += DialogServiceExtensions_DialogOpened;
        DialogServiceExtensions.DialogClosed += DialogServiceExtensions_DialogClosed;
    }
    #endregion

    // Event handling
    private void OnToolBarEvent(ToolBarEventArgs args)
    {
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(OnToolBarEvent)}";

        // Only a successful camera back start is acted on. Any other sender, action or result, and
        // a null argument, is ignored, and nothing in this handler hides the camera controls
        // again.
        if (args != null)
        {
            if (args.Sender == ToolBarSender.CameraBack &&
                args.Action == ToolBarAction.Start &&
                args.Result == ToolBarResult.Success)
            {
                // Camera back (BYOM) successfully started => Show camera controls
                m_logger.Info($"{GN_FUNC}: BYOM started -> Show camera controls");
                CameraControlsVisibility = Visibility.Visible;
            }
        }
    }

    private void Timer_LongPressedEvent(object? sender, EventArgs e)
    {
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(Timer_LongPressedEvent)}";

        // Counts press time in steps of one interval: 600 after three ticks, 1000 after five.
        m_longPressedTime += LONG_PRESSED_INTERVAL;

        if (m_longPressedTime >= LONG_PRESSED_TIME)
        {
            // Stopping here keeps the counter at 1000, so the following mouse-up sees a long press
            // and skips the recall. A press released at 600 or 800 never reaches this point, and
            // its mouse-up neither stores nor recalls.
            m_buttonPressedTimer.Stop();

            // Preset2MouseDown sets this to false, so any long press that did not start on preset
            // 1 stores preset 2.
            if (m_preset1Pressed)
            {
                // Store preset 1
                m_logger.Info($"{GN_FUNC}: Long press detected, store preset 1");

                CommResults commResult = m_device.Commands.StorePTZPreset(m_device, Preset.Preset1);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to store preset 1 (Error: {Communicator.GetError(commResult)})");

                    m_notificationManager.ShowAsync(
                        new()
                        {
                            Message = string.Format(Resources.screen_share__controls__error__device_communication, "Store Preset 1"),
                            Type = NotificationType.Warning
                        });
                }
                else
                {
                    m_notificationManager.ShowAsync(
                        new()
                        {
                            Message = string.Format(Resources.screen_share__controls__preset_saved, 1),
                            Type = NotificationType.Success
                        });
                }
            }
            else
            {
                // Store preset 2
                m_logger.Info($"{GN_FUNC}: Long press detected, store preset 2");

                CommResults commResult = m_device.Commands.StorePTZPreset(m_device, Preset.Preset2);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to store preset 2 (Error: {Communicator.GetError(commResult)})");

                    m_notificationManager.ShowAsync(
                        new()
                        {
                            Message = string.Format(Resources.screen_share__controls__error__device_communication, "Store Preset 2"),
                            Type = NotificationType.Warning
                        });
                }
                else
                {
                    m_notificationManager.ShowAsync(
                        new()
                        {
                            Message = string.Format(Resources.screen_share__controls__preset_saved, 2),
                            Type = NotificationType.Success
                        });
                }
            }
        }
    }

    private void ToggleVisibilityClicked()
    {
        // Hiding the controls makes the border fully opaque. Showing them returns the opacity to
        // 0.9, the field's initial value.
        if (ControlsBarVisibility == Visibility.Visible)
        {
            ControlsBarVisibility = Visibility.Collapsed;
            BorderBackgroundOpacity = 1.0;
        }
        else
        {
            ControlsBarVisibility = Visibility.Visible;
            BorderBackgroundOpacity = 0.9;
        }
    }

    private void Stop()
    {
        // Set before the dialog, so if DialogClosed fires for the confirmation box, the toolbar is
        // not shown again during a stop. Without camera back the flag stays true and Close runs at
        // once.
        m_executeStop = true;

        if (m_toolBarService.IsCameraBackActive)
        {
            // With camera back active, the user confirms in a message box. Close runs only if the
            // flag is still true when ShowMsgBox returns.
            m_dialogService?.ShowMsgBox(MessageBoxType.CustomData,
                                        Resources.action_selection__stop_share_screen_btn,
                                        Resources.screen_share__disconnect_room_audio_video__msg,
                                        false,
                                        null,
                                        null,
                                        new List<LabelLabelItem>()
                                        {
                                            new()  // Cancel
                                            {
                                                Text = Resources.common__actions__cancel,
                                                ButtonResult = ButtonResult.Cancel
                                            },
                                            new()  // Stop
                                            {
                                                Text = Resources.common__actions__stop,
                                                TextColorMouseOver =Colors.Gray_900,
                                                TextColorSelected = Colors.Gray_900,
                                                BackgroundMouseOver = Colors.Melnotro_Orange_Highlight,
                                                BackgroundSelected = Colors.Melnotro_Orange,
                                                ButtonResult = ButtonResult.OK
                                            }
                                        },
                                        false,
                                        dialogResult =>
                                        {
                                            // Any result other than OK, including Cancel, makes
                                            // the flag false.
                                            m_executeStop = dialogResult.Result == ButtonResult.OK;
                                        },
                                        null);
        }

        if (m_executeStop)
        {
            Close();
        }
    }

    private void TogglePause()
    {
        // The refresh below runs at once rather than at the next poll, so the pause/play icon
        // follows the click. It repeats every device read, and a failed read in it calls Close.
        m_toolBarService.TogglePause();

        UpdateCommandsAndIcons();
    }

    private void ToggleRoomDisplay()
    {
        // Only publishes the event; whichever code subscribes decides what the room display does.
        m_eventAggregator.GetEvent<ToggleRoomDisplayEvent>().Publish();
    }

    public void SwitchSource()
    {
        // The dialog callback writes into this captured local, and the local is checked after
        // ShowShareContent returns. It stays NoError when the result is OK or carries no
        // parameters.
        CommResults dialogCommResult = CommResults.NoError;

        // Passes the device, false and whether camera back is active. A result other than OK that
        // carries parameters supplies a CommResult under the key "CommResult".
        m_dialogService?.ShowShareContent(m_device, false, m_toolBarService.IsCameraBackActive, dialogResult =>
        {
            if (dialogResult.Result != ButtonResult.OK)
            {
                if (dialogResult.Parameters != null && dialogResult.Parameters.Count > 0)
                {
                    dialogCommResult = dialogResult.Parameters.GetValue<CommResults>("CommResult");
                }
            }
        });

        if (CommResults.NoError != dialogCommResult)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(SwitchSource)}: Failed to switch source (Error: {Communicator.GetError(dialogCommResult)})");
            if (dialogCommResult != CommResults.Err_Busy)  // No handling necessary for Busy error code, because it means that the Source/Destination was already a switch-request 
            {
                m_notificationManager.ShowAsync(
                        new()
                        {
                            Message = string.Format(Resources.screen_share__controls__error__device_communication, "Switch Source"),
                            Type = NotificationType.Warning
                        });
            }
        }

        // Runs after both success and failure, so the toolbar state is re-read right after the
        // dialog.
        UpdateCommandsAndIcons();
    }

    private void ShowMelnotroWindowsSideBySide()
    {
        CommResults commResult = CommResults.NoError;

        // Only a known fullscreen window, an index other than 255, is sent back to Normal. For
        // example, index 1 sends Normal for window 1. With none known, no request is sent and
        // commResult stays NoError, so no warning appears.
        if (m_fullScreenWindowIndex != 255)
        {
            commResult = m_device.Commands.SendWindowControlAction(m_device, m_fullScreenWindowIndex, WindowControlAction.Normal);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(ShowMelnotroWindowsSideBySide)}: Failed to change window {m_fullScreenWindowIndex} (Error: {Communicator.GetError(commResult)})");
            }
        }
        
        if (commResult != CommResults.NoError)
        {
            m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Melnotro Windows: Side-By-Side"),
                        Type = NotificationType.Warning
                    });
        }
    }

    private void SetMelnotroWindowFullScreen(byte windowNumber)
    {
        // windowNumber is the device window index 0 to 3 bound by combo entries 1 to 4.
        // m_fullScreenWindowIndex is not updated here; the next poll's UpdateWindowButtons reads
        // the new fullscreen window.
        CommResults commResult = CommResults.NoError;

        commResult = m_device.Commands.SendWindowControlAction(m_device, windowNumber, WindowControlAction.Fullscreen);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(SetMelnotroWindowFullScreen)}: Failed to change window {windowNumber} (Error: {Communicator.GetError(commResult)})");
        }

        if (commResult != CommResults.NoError)
        {
            m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Melnotro Window: Full Screen"),
                        Type = NotificationType.Warning
                    });
        }
    }

    private void AudioPopupButtonClicked()
    {
        // Only sets the flag to true; nothing in this class sets it back to false.
        IsAudioPopupOpen = true;
    }

    private void SpeakerButtonClicked()
    {
        // Sends the opposite of the current flag, and the flag flips only after the device
        // accepts. A failure leaves the button as it was.
        CommResults commResult = m_device.Commands.SetVideobarMasterMute(m_device, !IsSpeakerMuted);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(SpeakerButtonClicked)}: Failed to set master mute state (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Master Mute"),
                    Type = NotificationType.Warning
                });
            return;
        }

        IsSpeakerMuted = !IsSpeakerMuted;
    }

    private void MicButtonClicked()
    {
        CommResults commResult = m_device.Commands.SetVideobarMicMute(m_device, !IsMicMuted);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(MicButtonClicked)}: Failed to set mic mute state (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Mic Mute"),
                    Type = NotificationType.Warning
                });
            return;
        }

        IsMicMuted = !IsMicMuted;
    }

    private void CameraButtonClicked()
    {
        // A closed shutter is opened and any other state is closed. As with mute, the flag flips
        // only on success.
        CommResults commResult = m_device.Commands.SetCameraShutter(m_device, (IsCameraShutterClosed) ? CameraShutterState.Open : CameraShutterState.Closed);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(CameraButtonClicked)}: Failed to set camera shutter state (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Camera Mute"),
                    Type = NotificationType.Warning
                });
            return;
        }

        IsCameraShutterClosed = !IsCameraShutterClosed;
    }

    private void CameraPopupButtonClicked()
    {
        IsCameraPopupOpen = true;
    }

    private void ManualButtonClicked()
    {
        // Does nothing when manual is already shown. The flags switch before the device call, so
        // after a failure they stay switched until a poll with camera controls visible reads the
        // framing method.
        if (!IsManualCameraControlVisible)
        {
            IsManualCameraControlVisible = true;
            IsAutoCameraControlVisible = false;

            CommResults commResult = m_device.Commands.SetFramingMethod(m_device, FramingMethod.Manual);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(ManualButtonClicked)}: Failed to set framing method (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Set Framing Method: Manual"),
                        Type = NotificationType.Warning
                    });
            }
        }
    }

    private void AutoButtonClicked()
    {
        // Mirrors ManualButtonClicked: acts only while manual is shown, and switches the flags
        // before sending AutoFrame.
        if (IsManualCameraControlVisible)
        {
            IsManualCameraControlVisible = false;
            IsAutoCameraControlVisible = true;

            CommResults commResult = m_device.Commands.SetFramingMethod(m_device, FramingMethod.AutoFrame);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(AutoButtonClicked)}: Failed to set framing method (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Set Framing Method: Auto"),
                        Type = NotificationType.Warning
                    });
            }
        }
    }

    private void StartCameraUp()
    {
        // Each Start handler moves one axis and sends Stop for the other. StopCameraMove sends
        // Stop on both axes.
        CommResults commResult = m_device.Commands.PanTiltMove(m_device, CameraMoveX.Stop, CameraMoveY.Up);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StartCameraUp)}: Failed to start camera up (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Start Camera Up"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StartCameraRight()
    {
        // Pans right with tilt stopped.
        CommResults commResult = m_device.Commands.PanTiltMove(m_device, CameraMoveX.Right, CameraMoveY.Stop);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StartCameraRight)}: Failed to start camera right (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Start Camera Right"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StartCameraDown()
    {
        // Tilts down with pan stopped.
        CommResults commResult = m_device.Commands.PanTiltMove(m_device, CameraMoveX.Stop, CameraMoveY.Down);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StartCameraDown)}: Failed to start camera down (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Start Camera Down"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StartCameraLeft()
    {
        // Pans left with tilt stopped.
        CommResults commResult = m_device.Commands.PanTiltMove(m_device, CameraMoveX.Left, CameraMoveY.Stop);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StartCameraLeft)}: Failed to start camera left (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Start Camera Left"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StopCameraMove()
    {
        CommResults commResult = m_device.Commands.PanTiltMove(m_device, CameraMoveX.Stop, CameraMoveY.Stop);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StopCameraMove)}: Failed to stop camera move (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Stop Camera Movement"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StartCameraZoomTele()
    {
        // Zoom tele and zoom wide each have a start request and a stop request, sent by separate
        // commands.
        CommResults commResult = m_device.Commands.StartVideobarZoomTele(m_device);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StartCameraZoomTele)}: Failed to start camera zoom tele (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Start Zoom Tele"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StopCameraZoomTele()
    {
        CommResults commResult = m_device.Commands.StopVideobarZoomTele(m_device);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StopCameraZoomTele)}: Failed to stop camera zoom tele (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Stop Zoom Tele"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StartCameraZoomWide()
    {
        CommResults commResult = m_device.Commands.StartVideobarZoomWide(m_device);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StartCameraZoomWide)}: Failed to start camera zoom wide (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Start Zoom Wide"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StopCameraZoomWide()
    {
        CommResults commResult = m_device.Commands.StopVideobarZoomWide(m_device);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(StopCameraZoomWide)}: Failed to stop camera zoom wide (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Stop Zoom Wide"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void ToggleAutoFramingClicked()
    {
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(ToggleAutoFramingClicked)}";

        // Flips auto-framing and clears speaker tracking if both would be on. It then sends
        // AutoFrame when auto-framing is on, or Off when both are off. For example, with tracking
        // on and auto-framing off, a click turns auto-framing on, clears tracking and sends
        // AutoFrame.
        IsAutoFramingActive = !IsAutoFramingActive;

        if (IsAutoFramingActive && IsSpeakerTrackingActive)
            IsSpeakerTrackingActive = false;
        else if (IsSpeakerTrackingActive)
            IsSpeakerTrackingActive = true;

        // The flags change before the request, so a failed request leaves them changed until a
        // poll with camera controls visible reads the framing type.
        if (IsAutoFramingActive)
        {
            CommResults commResult = m_device.Commands.SetFramingType(m_device, FramingType.AutoFrame);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to set framing type: Autoframe (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Auto Framing"),
                        Type = NotificationType.Warning
                    });
                return;
            }
        }
        else if (!IsSpeakerTrackingActive && !IsAutoFramingActive)
        {
            CommResults commResult = m_device.Commands.SetFramingType(m_device, FramingType.Off);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to set framing type: Off (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Auto Framing"),
                        Type = NotificationType.Warning
                    });
                return;
            }
        }
    }

    private void ToggleSpeakerTrackingClicked()
    {
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(ToggleSpeakerTrackingClicked)}";

        // Mirrors ToggleAutoFramingClicked with the roles swapped. Turning tracking on clears
        // auto-framing and sends Speaker; turning it off while auto-framing is off sends Off.
        IsSpeakerTrackingActive = !IsSpeakerTrackingActive;

        if (IsAutoFramingActive && IsSpeakerTrackingActive)
            IsAutoFramingActive = false;
        else if (IsAutoFramingActive)
            IsAutoFramingActive = true;

        if (IsSpeakerTrackingActive)
        {
            CommResults commResult = m_device.Commands.SetFramingType(m_device, FramingType.Speaker);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to set framing type: Speaker (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Speaker Tracking"),
                        Type = NotificationType.Warning
                    });
                return;
            }
        }
        else if (!IsSpeakerTrackingActive && !IsAutoFramingActive)
        {
            CommResults commResult = m_device.Commands.SetFramingType(m_device, FramingType.Off);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to set framing type: Off (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Toggle Speaker Tracking"),
                        Type = NotificationType.Warning
                    });
                return;
            }
        }
    }

    private void Preset1MouseDown()
    {
        // Marks preset 1 for the tick handler and starts the long-press timer. The counter starts
        // at 0, either from its initial value or from the reset in the previous mouse-up.
        m_preset1Pressed = true;
        m_buttonPressedTimer.Start();
    }

    private void Preset1MouseUp()
    {
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(Preset1MouseUp)}";

        // Stops the timer first so no tick adds time after release. A counter of 400 or less (0 to
        // 2 ticks) recalls preset 1. A counter of 1000 means the tick handler already stored the
        // preset, and 600 or 800 does neither.
        m_buttonPressedTimer.Stop();
        if (m_longPressedTime <= LONG_PRESSED_INTERVAL * 2)  // This is a short press
        {
            // Call preset 1
            m_logger.Info($"{GN_FUNC}: Short press detected, call Preset 1");

            CommResults commResult = m_device.Commands.RecallPTZPreset(m_device, Preset.Preset1);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to call Preset 1 (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Recall Preset 1"),
                        Type = NotificationType.Warning
                    });
            }
        }

        // Reset here rather than in the tick handler, so the long press still reads 1000 at the
        // check above.
        m_longPressedTime = 0;
    }

    private void Preset2MouseDown()
    {
        // Marks preset 2 for the tick handler, shares the same timer and counter, and reads them
        // the same way on release.
        m_preset1Pressed = false;
        m_buttonPressedTimer.Start();
    }

    private void Preset2MouseUp()
    {
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(Preset2MouseUp)}";

        m_buttonPressedTimer.Stop();
        // Same thresholds as preset 1: 400 ms or less recalls preset 2.
        if (m_longPressedTime <= LONG_PRESSED_INTERVAL * 2)  // This is a short press
        {
            // Call preset 2
            m_logger.Info($"{GN_FUNC}: Short press detected, call Preset 2");

            CommResults commResult = m_device.Commands.RecallPTZPreset(m_device, Preset.Preset2);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to call Preset 2 (Error: {Communicator.GetError(commResult)})");

                m_notificationManager.ShowAsync(
                    new()
                    {
                        Message = string.Format(Resources.screen_share__controls__error__device_communication, "Recall Preset 2"),
                        Type = NotificationType.Warning
                    });
            }
        }

        m_longPressedTime = 0;
    }

    private void PresetHomeButtonClicked()
    {
        // The Home preset is recalled with a single click and has no long-press store.
        CommResults commResult = m_device.Commands.RecallPTZPreset(m_device, Preset.Home);
        if (commResult != CommResults.NoError)
        {
            m_logger.Error($"{nameof(ToolBarViewModel)}.{nameof(PresetHomeButtonClicked)}: Failed to call Preset Home (Error: {Communicator.GetError(commResult)})");

            m_notificationManager.ShowAsync(
                new()
                {
                    Message = string.Format(Resources.screen_share__controls__error__device_communication, "Recall Preset Home"),
                    Type = NotificationType.Warning
                });
        }
    }

    private void StartPolling()
    {
        // The Polling constructor receives this method while m_polling is still unassigned, so a
        // call made during that construction finds null and does nothing.
        m_polling?.Start();
    }

    private void StopPolling()
    {
        // Also called by ClosingWindow during teardown.
        m_polling?.Stop();
    }

    private void UpdateCommandsAndIcons()
    {
        // Reads state in a fixed order: pause state, then the window list unless in composer mode,
        // then volume and speaker mute for CVB devices, and, with camera controls shown, mic mute,
        // shutter, framing method and framing type. Any failed read logs, calls Close and returns,
        // so later reads in the same pass are skipped and their properties keep old values.
        string GN_FUNC = $"{nameof(ToolBarViewModel)}.{nameof(UpdateCommandsAndIcons)}";

        IsRunning = m_toolBarService.IsScreenShareRunning;
        TogglePauseIcon = (IsRunning && m_toolBarService.IsScreenSharePaused) ? Icons.icon_v3_play : Icons.icon_v3_pause;
        TogglePauseToolTip = (IsRunning && m_toolBarService.IsScreenSharePaused) ? Resources.screen_share__controls__play : Resources.screen_share__controls__pause;
        CommResults commResult;
        // In composer mode the window selector is hidden and no window requests are sent.
        if (m_device.IsComposerMode)
        {
            MelnotroWindowsControlVisibility = Visibility.Collapsed;
        }
        else
        {
            AccessLevel accessLevel;
            commResult = m_device.Commands.GetLoginLevel(m_device, out accessLevel);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                Close();
                return;
            }

            // User and Admin levels get the full window list with titles. Other levels use the
            // basic simple list when the device supports it, or generic names otherwise.
            if (accessLevel == AccessLevel.User || accessLevel == AccessLevel.Admin)
            {
                MelnotroWindows? windowInfos;
                commResult = m_device.Commands.GetWindows(m_device, out windowInfos);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to get list of windows (Windows 2/3) (Error: {Communicator.GetError(commResult)})");
                    Close();
                    return;
                }

                UpdateWindowButtons(windowInfos);
            }
            else
            {
                if (m_device.SupportsSimpleWindowsBasic)
                {
                    // Starts as null and is passed by ref for the call to fill.
                    SimpleMelnotroWindows? simpleWindowInfos = null;
                    commResult = m_device.Commands.GetSimpleWindowsBasicPrivate(m_device, ref simpleWindowInfos);
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{GN_FUNC}: Failed to get list of windows (Simple Windows Basic Private) (Error: {Communicator.GetError(commResult)})");
                        Close();
                        return;
                    }

                    UpdateWindowButtons(simpleWindowInfos);
                }
                else
                {
                    // A null argument makes UpdateWindowButtons give windows 1 to 4 generic names
                    // and enable all of them.
                    UpdateWindowButtons(null);
                }
            }
            // Reached only after one of the window-update paths succeeds; an earlier failure
            // returns before this line.
            MelnotroWindowsControlVisibility = Visibility.Visible;
        }

        // Reads the same computed property as the binding, so the videobar reads happen only for
        // CVB devices.
        if (VideobarControlsVisibility == Visibility.Visible)
        {
            int speakerVolume;
            commResult = m_device.Commands.GetMasterVolume(m_device, out speakerVolume);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to get speaker volume (Error: {Communicator.GetError(commResult)})");
                Close();
                return;
            }

            // Due to the slider control being bound, we need to detect if the device state has changed and then force an update. If we don't, internal changes won't be reflected.
            if (SpeakerVolume != speakerVolume)
            {
                // Raising the flag around the assignment keeps the setter from sending the volume
                // just read back to the device; the next line clears it.
                m_volumeHasBeenChangedOnDevice = true;
                SpeakerVolume = speakerVolume;
                m_volumeHasBeenChangedOnDevice = false;
            }
            // Cleared even when the value matched, so the first poll ends the startup block. For
            // example, a device at 50 equals the default 50, the branch above is skipped, and this
            // line lets later slider moves send.
            m_volumeHasBeenChangedOnDevice = false;

            bool muted;
            commResult = m_device.Commands.GetVideobarMasterMute(m_device, out muted);
            if (commResult != CommResults.NoError)
            {
                m_logger.Error($"{GN_FUNC}: Failed to get speaker mute state (Error: {Communicator.GetError(commResult)})");
                Close();
                return;
            }
            IsSpeakerMuted = muted;

            // Mic, shutter and framing are read only after camera back has started, since only
            // OnToolBarEvent turns CameraControlsVisibility to Visible.
            if (CameraControlsVisibility == Visibility.Visible)
            {
                commResult = m_device.Commands.GetVideobarMicMute(m_device, out muted);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to get microphone mute state (Error: {Communicator.GetError(commResult)})");
                    Close();
                    return;
                }
                IsMicMuted = muted;

                CameraShutterState camShutter;
                commResult = m_device.Commands.GetCameraShutter(m_device, out camShutter);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to get camera shutter state (Error: {commResult})");
                    Close();
                    return;
                }
                IsCameraShutterClosed = (camShutter == CameraShutterState.Closed);

                FramingMethod framingMethod;
                commResult = m_device.Commands.GetFramingMethod(m_device, out framingMethod);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to get framing method (Error: {Communicator.GetError(commResult)})");
                    Close();
                    return;
                }

                // Framing methods other than Manual and AutoFrame leave both visibility flags as
                // they are.
                switch (framingMethod)
                {
                    case FramingMethod.Manual:
                        IsManualCameraControlVisible = true;
                        IsAutoCameraControlVisible = false;
                        break;
                    case FramingMethod.AutoFrame:
                        IsManualCameraControlVisible = false;
                        IsAutoCameraControlVisible = true;
                        break;
                }

                FramingType framingType;
                commResult = m_device.Commands.GetFramingType(m_device, out framingType);
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{GN_FUNC}: Failed to get framing type (Error: {Communicator.GetError(commResult)})");
                    Close();
                    return;
                }

                // Each known type leaves at most one of the two flags true; an unknown type keeps
                // the previous flags.
                switch (framingType)
                {
                    case FramingType.Off:
                        IsAutoFramingActive = false;
                        IsSpeakerTrackingActive = false;
                        break;
                    case FramingType.AutoFrame:
                        IsAutoFramingActive = true;
                        IsSpeakerTrackingActive = false;
                        break;
                    case FramingType.Speaker:
                        IsAutoFramingActive = false;
                        IsSpeakerTrackingActive = true;
                        break;
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Accepts null, SimpleMelnotroWindows or MelnotroWindows. Both lists are read by index 0 to 3, so
    /// they must hold at least four windows. Item i of the combo box shows window i - 1.
    /// </summary>
    private void UpdateWindowButtons(object? windowInfos)
    {
        if (windowInfos == null)
        {
            // Generic names "Window 1" to "Window 4", all enabled. The fullscreen index and the
            // selection keep their previous values.
            for (int i = 1; i < 5; i++)
            {
                MelnotroWindowCbItems[i].Name = $"{Resources.screen_share__controls__window} {i}";
                MelnotroWindowCbItems[i].IsEnabled = true;
            }
        }
        else if (windowInfos is SimpleMelnotroWindows)
        {
            SimpleMelnotroWindows simpleWindowInfos = (windowInfos as SimpleMelnotroWindows)!;
            for (int i = 1; i < 5; i++)
            {
                // Unused windows keep their previous name but are disabled.
                if (simpleWindowInfos.Windows[i - 1].WindowType != WindowType.Unused)
                {
                    MelnotroWindowCbItems[i].Name = MelnotroWindowsHelper.GetWindowTypeString(simpleWindowInfos.Windows[i - 1].WindowType);
                    MelnotroWindowCbItems[i].IsEnabled = true;
                }
                else
                {
                    MelnotroWindowCbItems[i].IsEnabled = false;
                }
            }

            // FirstOrDefault picks the first window that reports fullscreen. When none does, the
            // index becomes 255 and the selection 0, the side-by-side entry.
            ISimpleMelnotroWindow? wndFullscreen = simpleWindowInfos.Windows.Where(wnd => wnd.IsFullscreen).FirstOrDefault();
            m_fullScreenWindowIndex = (wndFullscreen != null) ? wndFullscreen.Id : (byte)255;
            SelectedWindowIndex = (wndFullscreen != null) ? wndFullscreen.Id + 1 : 0;
        }
        else if (windowInfos is MelnotroWindows)
        {
            MelnotroWindows fullWindowInfos = (windowInfos as MelnotroWindows)!;
            for (int i = 1; i < 5; i++)
            {
                if (fullWindowInfos.Windows[i - 1].WindowType != WindowType.Unused)
                {
                    // The full list supplies per-window titles through GetWindowTitle, whereas the
                    // simple list only maps the window type to a string.
                    MelnotroWindowCbItems[i].Name = MelnotroWindowsHelper.GetWindowTitle(fullWindowInfos.Windows[i - 1]);
                    MelnotroWindowCbItems[i].IsEnabled = true;
                }
                else
                {
                    MelnotroWindowCbItems[i].IsEnabled = false;
                }
            }

            MelnotroWindow? wndFullscreen = fullWindowInfos.Windows.Where(wnd => wnd.IsFullscreen).FirstOrDefault();
            m_fullScreenWindowIndex = (wndFullscreen != null) ? wndFullscreen.Id : (byte)255;
            SelectedWindowIndex = (wndFullscreen != null) ? wndFullscreen.Id + 1 : 0;
        }
    }

    private void DialogServiceExtensions_DialogClosed(object? sender, EventArgs e)
    {
        // Asks to show the toolbar again unless a stop is under way. The WindowVisibility setter
        // still keeps it collapsed while another dialog is open and minimizes the main window
        // otherwise. Dispatcher.Invoke runs the assignment on the UI thread and blocks until it
        // finishes.
        if (!m_executeStop)
        {
            /* Unfortunately Microsoft has decided to handle this differently in WPF/Avalonia. Therefore, we have no way to distinguish between
               - DialogOwnerWindow deactivated because a different modal dialog has opened or
               - DialogOwnerWindow deactivated because the user has switched to a different application
            */
            Application.Current?.Dispatcher.Invoke(() => WindowVisibility = Visibility.Visible);
        }
    }

    private void DialogServiceExtensions_DialogOpened(object? sender, EventArgs e)
    {
        /* Unfortunately Microsoft has decided to handle this differently in WPF/Avalonia. Therefore, we have no way to distinguish between
               - DialogOwnerWindow deactivated because a different modal dialog has opened or
               - DialogOwnerWindow deactivated because the user has switched to a different application
        */
        Application.Current?.Dispatcher.Invoke(() => WindowVisibility = Visibility.Hidden);
    }

    private void OnScreenShareSettingChanged()
    {
        // Shows a warning in the SettingsToastArea with the largest possible expiration time, so
        // it does not close on a timer.
        m_notificationManager.ShowAsync(
            new()
            {
                Message = Resources.dialog__settings__miscellaneous__screen_share_setting_changed__message,
                Type = NotificationType.Warning
            },
            areaName: "SettingsToastArea",
            expirationTime: TimeSpan.MaxValue);

        // Unsubscribes after the first notice, so later setting changes do not add more toasts
        // from this toolbar.
        m_eventAggregator.GetEvent<ScreenShareSettingChangedEvent>().Unsubscribe(OnScreenShareSettingChanged);
    }

    private void Close()
    {
        // Detaches both aggregator handlers and asks the tool bar service to clean up. Stop calls
        // this, and so does any failed read in UpdateCommandsAndIcons. It leaves the timer,
        // polling and static dialog handlers running; ClosingWindow stops those.
        m_eventAggregator.GetEvent<ToolBarEvent>().Unsubscribe(OnToolBarEvent);
        m_eventAggregator.GetEvent<ScreenShareSettingChangedEvent>().Unsubscribe(OnScreenShareSettingChanged);
        m_toolBarService.CleanupToolBar();
    }

    public void ClosingWindow()
    {
        // Teardown bound to ClosingCommand. It stops the long-press timer and removes the static
        // dialog handlers, which otherwise keep this instance reachable. It also stops polling and
        // returns the main window to Normal.
        m_buttonPressedTimer.Stop();

        DialogServiceExtensions.DialogOpened -= DialogServiceExtensions_DialogOpened;
        DialogServiceExtensions.DialogClosed -= DialogServiceExtensions_DialogClosed;

        StopPolling();

        Application.Current?.MainWindow?.SetWindowState(WindowState.Normal);
    }
}
