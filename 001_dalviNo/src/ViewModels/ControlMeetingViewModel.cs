using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowHandlers;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.Properties;
using dalviNo.ViewParameters;
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace dalviNo.ViewModels;

/// <summary>
/// ViewModel for the <see cref="Views.ControlMeetingView"/>
/// </summary>
public class ControlMeetingViewModel : BindableBase, INavigationAware, IRegionMemberLifetime, IDestructible
{
	#region Variables

	private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// The output device name to control the meeting app on the device.
	/// For now, always use webrtc, because localvideo output will fail if app is already running in another media output.
	/// </summary>
	private const MelnotroOutput TARGETOUTPUT = MelnotroOutput.WebRTC;

	/// <summary>
	/// Service to access dialogs.
	/// </summary>
	private readonly IDialogService? m_dialogService;

	/// <summary>
	/// <see cref="Device"/> the meeting is running on.
	/// </summary>
	private Device? m_device;

	/// <summary>
	/// The window ID of the meeting window.
	/// </summary>
	private byte m_windowId;

	/// <summary>
	/// Meeting window.
	/// </summary>
	private MelnotroContentBase? m_meetingWindow;

	/// <summary>
	/// Handler to handle mouse and keyboard input.
	/// </summary>
	private MelnotroWindowHandler? m_melnotroWindowHandler;

	/// <summary>
	/// <see cref="ICommand"/>-Instance to execute close view command method.
	/// </summary>
	private ICommand? m_closeViewCommand;

	/// <summary>
	/// <see cref="ICommand"/>-Instance to execute close meeting command method.
	/// </summary>
	private ICommand? m_closeMeetingCommand;

	/// <summary>
	/// <see cref="DateTime"/> when last mouse move event was received and handled.
	/// </summary>
	private DateTime m_lastMouseMoveEvent = DateTime.Now;

	/// <summary>
	/// Delay between two mouse move events in ms.
	/// </summary>
	private readonly TimeSpan m_mouseMoveEventDelay = new(0, 0, 0, 0, 25);

	/// <summary>
	/// Is mouse click currently active?
	/// </summary>
	private bool m_isClickActive = false;

	/// <summary>
	/// Is the meeting window a generic meeting?
	/// This flag is responsible for telling, that the pointer position shouldnt interfere with the window position (only used with generic meetings).
	/// Which would cause wrong pointer position calculation.
	/// </summary>
	private bool m_isGenericMeetingWindow = false;

	/// <summary>
	/// Id of the meeting window.
	/// </summary>
	private byte m_adjustedMeetingWindowId;

    /// <summary>
    /// Id of current meeting app.
    /// </summary>
    private ulong m_meetingAppId;

	/// <summary>
	/// Poll to refresh background image of composer meetings and ad hoc meetings running on pulse generation devices.
	/// </summary>
	private Polling? m_polling;

	/// <summary>
	/// <see cref="ImageSource"/> of the meeting preview.
	/// </summary>
	private ImageSource? m_windowImage;

	/// <summary>
	/// <see cref="bool"/> flag to get if the view should keep any kind of background process running.
	/// </summary>
	private bool m_isFocused = true;

	/// <summary>
	/// If <see langword="true"/>, the <see cref="m_polling"/> polls the device state.
	/// </summary>
	public bool PollScreenShareState { get; set; } = true;
	#endregion

	#region Properties

	/// <summary>
	/// <see cref="ImageSource"/> to control the window.
	/// </summary>
	public ImageSource? WindowImage
	{
		get => m_windowImage;
		set => SetProperty(ref m_windowImage, value);
	}

	/// <summary>
	/// <see langword="true"/> to focus the web browser when IsFocused is set to true.
	/// </summary>
	/// 
	/// <remarks>
	/// NOTE: THIS PROPERTY IS NEEDED, BECAUSE OTHERWISE THE CLICK / MOVE / SCROLL IS NOT GETTING RECOGNIZED 
	/// IF THE WEB BROWSER WASN'T CLICKED AT FIRST AFTER STARTING THE APP.
	/// </remarks>
	public bool IsFocused
	{
		get => m_isFocused;
		set => SetProperty(ref m_isFocused, value);
	}

	/// <summary>
	/// The fact, that KeepAlive is set to false means that it is created using dependency injection at the beginning 
	/// and doesn't get recreated afterwards.
	/// </summary>
	/// 
	/// <remarks>
	/// If this isn't false, the internal frame reference in <see cref="Microsoft.Web.WebView2.Wpf.WebView2"/> isn't known when navigating 
	/// away from the meeting again because the Control Meeting could be recreated multiple times.
	/// </remarks>
	public bool KeepAlive { get => false; }

	/// <summary>
	/// Command to close current view.
	/// </summary>
	public ICommand CloseCommand => new DelegateCommand<Tuple<CommResults, bool>>(Close);

	/// <summary>
	/// Command for mouse click event.
	/// </summary>
	public DelegateCommand<MouseEventArgs> ClickDownCommand => new(ClickDown);

	/// <summary>
	/// Command for mouse click event.
	/// </summary>
	public DelegateCommand<MouseEventArgs> ClickUpCommand => new(ClickUp);

	/// <summary>
	/// Command for mouse move event.
	/// </summary>
	public DelegateCommand<MouseEventArgs> MouseMoveCommand => new(MouseMove);

	/// <summary>
	/// Command for scroll event.
	/// </summary>
	public DelegateCommand<MouseWheelEventArgs> ScrollCommand => new(Scroll);

	/// <summary>
	/// Command for mouse leave event.
	/// </summary>
	public DelegateCommand<MouseEventArgs> MouseLeaveCommand => new(ClickUp);

	/// <summary>
	/// Command for preview key input event.
	/// </summary>
	public DelegateCommand<TextCompositionEventArgs> TextInputCommand => new(TextInput);

	/// <summary>
	/// Command for preview key down event.
	/// </summary>
	public DelegateCommand<KeyEventArgs> PreviewKeyDownCommand => new(PreviewKeyDown);

	/// <summary>
	/// Command for preview key up event.
	/// </summary>
	public DelegateCommand<KeyEventArgs> PreviewKeyUpCommand => new(PreviewKeyUp);
	#endregion

	#region Constructors

	/// <summary>
	/// Default constructor of <see cref="ControlMeetingViewModel"/>.
	/// </summary>
	[Obsolete("Use only for DesignInstance", true)]
	public ControlMeetingViewModel()
	{
		// In design mode nothing is initialised, so all device-dependent members stay null.
		if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
		{
			// This is for design mode
			return;
		}
	}

	/// <summary>
	/// Constructor using dependency injection.
	/// </summary>
	/// <param name="dialogService">Needed for dependency injection, if Testslot is in run.</param>
	public ControlMeetingViewModel(IDialogService dialogService)
	{
		// Polling starts in OnNavigatedTo, because the device only becomes known there.
		m_dialogService = dialogService;
		// call StartPolling() after OnNavigatedTo() was called in orde to get the device informations.
	}
	#endregion

	#region Navigation

	/// <inheritdoc/>
	public bool IsNavigationTarget(NavigationContext navigationContext) => true;

	/// <inheritdoc/>
	public void OnNavigatedFrom(NavigationContext navigationContext)
	{
	}

	/// <inheritdoc/>
	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		if (navigationContext.Parameters[MelnotroWindowControlParameters.ParameterKey] is MelnotroWindowControlParameters parameters)
		{
			m_closeViewCommand = parameters.CloseCommand;
			m_closeMeetingCommand = parameters.CloseMeetingCommand;
			m_device = parameters.Device;
			m_windowId = parameters.WindowId;

			const string methodName = nameof(ControlMeetingViewModel) + "." + nameof(OnNavigatedTo);
			if (m_device.IsComposerMode)
			{
				// In composer mode only the app id is resolved. The window id stays 0, and
				// m_meetingWindow stays null until the first poll.
				var commResult = m_device.Commands.GetWebconferenceAppStatus(m_device, out var appInfo);
				if (commResult != CommResults.NoError)
				{
					m_logger.Error(methodName + ": Failed to get app status (Error: " + Communicator.GetError(commResult) + ")");
					// Closing goes through the UI dispatcher. When Application.Current is null,
					// nothing is closed.
					Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new MeetingCloseInfo(commResult)));
					return;
				}

				m_meetingAppId = appInfo.AppId;
			}
			else
			{
				var commResult = m_device.Commands.GetWindows(m_device, out var windows);
				if (commResult != CommResults.NoError)
				{
					m_logger.Error(methodName + ": Failed to get windows (Error: " + Communicator.GetError(commResult) + ")");
					Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new MeetingCloseInfo(commResult)));
					return;
				}

				m_meetingWindow = windows.Windows[m_windowId];
				// Any of these conditions makes the window unusable for input scaling. commResult
				// is NoError on this path.
				if (m_meetingWindow is null || m_meetingWindow.WindowType is WindowType.None || m_meetingWindow.Width is 0 || m_meetingWindow.Height is 0)
				{
					m_logger.Info(methodName + ": Window is invalid -> Close view");
					Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new MeetingCloseInfo(commResult)));
					return;
				}
				else
				{
					m_isGenericMeetingWindow = m_device.SupportsGenericMeetings && MelnotroWindowsHelper.IsMeetingWindow(m_meetingWindow.WindowType);
					// Generic meeting windows are addressed with the window id offset by 16, for
					// example id 3 becomes 19. The byte cast wraps for ids above 239.
					m_adjustedMeetingWindowId = m_isGenericMeetingWindow ? (byte)((m_meetingWindow as MelnotroWindow)!.Id + 16) : (m_meetingWindow as MelnotroWindow)!.Id;
				}
			}

			// Input handling starts before polling, so the user can send input as soon as the view
			// is shown.
			m_melnotroWindowHandler = new MelnotroWindowHandler(m_device);
			m_melnotroWindowHandler.StartMouseAndKeyboardEventHandling();

			// Start session keep alive
			m_polling = new(
				nameof(ControlMeetingViewModel),
				StartPolling,
				StopPolling,
				m_device,
				new DelegateCommand<object>((commResult) => CloseMeeting(new((CommResults)commResult))),
				UpdateMelnotroWindowInfos,
				TimeSpan.FromSeconds(1));

			StartPolling();
		}
	}

	#endregion

	#region Polling

	private void StartPolling() => m_polling?.Start();
	private void StopPolling() => m_polling?.Stop();

	private void UpdateMelnotroWindowInfos()
	{
		// Polls arriving after polling was stopped, or before a device is set, do nothing.
		if (!m_polling.IsEnabled || m_device is null) { return; }

		const string methodName = nameof(ControlMeetingViewModel) + "." + nameof(UpdateMelnotroWindowInfos);

		// Update current meeting window --------------------------------------------------------

		MelnotroContent? meetingContent = null;
		MelnotroWindow? meetingWindow = null;
		var commResult = m_device.IsComposerMode ? MelnotroWindowsHelper.GetComposerMeetingContent(m_device, out meetingContent) : MelnotroWindowsHelper.GetMeetingWindow(m_device, out meetingWindow);
		if (commResult != CommResults.NoError)
		{
			m_logger.Error(methodName + ": Failed to get meeting window (Error: " + Communicator.GetError(commResult) + ")");
			Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new(commResult)));
			return;
		}

		// A missing meeting only stops polling; the view stays open.
		if (meetingContent is null && meetingWindow is null)
		{
			m_logger.Info(methodName + ": No meeting window found -> Meeting has ended, stop polling");
			StopPolling();
			return;
		}

		// Update window image ---------------------------------------------------------------------

		PreviewWindow? previewWindow = null;
		// The preview is always requested at 1920x1080 JPEG, whatever the window size.
		commResult = m_device.Commands.GetPreviewWindow(
			dev: m_device,
			preferredWidth: 1920,
			preferredHeight: 1080,
			pictureType: PictureType.Jpeg,
			sourceType: PreviewSource.MeetingWindow,
			result: ref previewWindow);

		if (commResult != CommResults.NoError)
		{
			// Busy is not treated as a failure; the next poll simply requests the preview again.
			if (commResult == CommResults.Err_Busy)
			{
				m_logger.Warn(methodName + ": Failed to get preview window -> Device is busy (ignored, simply retry again)");
				return;
			}
			else
			{
				m_logger.Error(methodName + ": Failed to get preview window (Error: " + Communicator.GetError(commResult) + ")");
				Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new(commResult)));
				return;
			}
		}

		// The stored window is replaced only after the preview succeeded, so pointer calculations
		// use the geometry of the latest good poll.
		m_meetingWindow = m_device.IsComposerMode ? meetingContent : meetingWindow;
		if (previewWindow.Image is not null && m_meetingWindow.WindowType is not WindowType.None)
		{
			// The conversion and disposal run together on the UI thread, so the image is not
			// disposed before it has been converted.
			_ = Application.Current?.Dispatcher.InvokeAsync(() =>
			{
				// Update preview
				WindowImage = previewWindow.Image.ToImageSource();
				previewWindow.Image.Dispose();
			});
		}
		else
		{
			// A preview without an image, or an unknown window type, closes the meeting.
			// commResult is NoError at this point.
			Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new(commResult)));
		}

		// Handle shared content only for melnotro meetings. (Composer doesn't have shared content)
		//
		if (!m_device.IsComposerMode && PollScreenShareState)
		{
			// Get screenshare state -----------------------------------------------------------------
			//
			var isScreenshareWindowVisible = false;
			commResult = m_device.Commands.GetScreenshareWindow(m_device, ref isScreenshareWindowVisible);
			if (commResult != CommResults.NoError)
			{
				m_logger.Error(methodName + ": Failed to get sceenshare window visibility state (Error: " + Communicator.GetError(commResult) + ")");
				Application.Current?.Dispatcher.Invoke(() => CloseMeeting(new(commResult)));
				return;
			}
			else
			{
				// Handle sub dialogs --------------------------------------------------------------
				//
				if (isScreenshareWindowVisible)
				{
					// The dialog and the close run on the UI thread.
					Application.Current?.Dispatcher.Invoke(() =>
					{
						// The meeting is closed only when the dialog was not confirmed and it
						// reported an error. A plain cancel keeps the meeting open.
						if (!ShowShareContent(out var commResult) && commResult != CommResults.NoError)
						{
							CloseMeeting(new(commResult));
						}
					});
				}
			}
		}
	}

	#endregion

	#region Help methods

	/// <summary>
	/// Shows the share content dialog and creates the share cotnent window.
	/// </summary>
	/// <param name="commResult">The result of the create share content window command.</param>
	/// <returns><see langword="true"/> in case of success, <see langword="false"/> otherwise.</returns>
	private bool ShowShareContent(out CommResults commResult)
	{
		var result = false;
		var dialogCommResult = CommResults.NoError;
		// Clears the flag for the duration of this call so that the screenshare check is skipped
		// meanwhile. It is restored before returning.
		PollScreenShareState = false;
		m_dialogService?.ShowShareContent(m_device, true, isCameraBackActive: false, new Action<IDialogResult>(dlgResult =>
		{
			if (dlgResult.Result == Prism.Services.Dialogs.ButtonResult.OK)
			{
				result = true;
				return;
			}

			// Without dialog parameters the result stays NoError.
			if (dlgResult.Parameters is not null && dlgResult.Parameters.Count > 0)
			{
				dialogCommResult = dlgResult.Parameters.GetValue<CommResults>("CommResult");
			}

			result = false;
		}));
		// commResult and result hold whatever the callback had set by the time ShowShareContent
		// returned.
		commResult = dialogCommResult;
		PollScreenShareState = true;

		return result;
	}
	#endregion

	#region Close ViewModel

	private void ClickDown(MouseEventArgs args)
	{
		if (m_melnotroWindowHandler is not null && !m_isClickActive)
		{
			var position = m_device.IsComposerMode ? CalculateComposerPointerPosition(args) : CalculateMelnotroPointerPosition(args);
			if (position is not null)
			{
				m_melnotroWindowHandler.ClickDown(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, position);
				// The flag is set only once a click was actually sent. Without a meeting window no
				// click goes out, and ClickUp will not send an unmatched release.
				m_isClickActive = true;
			}

			// This needs to be set, otherwise the click command will be ignored.
			if (this is not null && !IsFocused) { IsFocused = true; }
		}

		args.Handled = true;
	}

	private void ClickUp(MouseEventArgs args)
	{
		// ClickUp also serves mouse leave, so a held click is released when the pointer leaves the
		// element.
		if (m_melnotroWindowHandler is not null && m_isClickActive)
		{
			var position = m_device.IsComposerMode ? CalculateComposerPointerPosition(args) : CalculateMelnotroPointerPosition(args);
			if (position is not null)
			{
				m_melnotroWindowHandler.ClickUp(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, position);
				m_isClickActive = false;
			}
		}

		// This needs to be set, otherwise the click command will be ignored.
		if (this is not null && !IsFocused) { IsFocused = true; }

		args.Handled = true;
	}

	/// <summary>
	/// Closes this <see cref="ControlMeetingViewModel"/>, meaning that its parent <see cref="ControlMeetingView"/> will also be closed.
	/// </summary>
	/// <param name="result">
	/// The result of the last close <see cref="CommResults"/>.
	/// <see langword="true"/> if its a reconnect try, <see langword="false"/> if its a cancel close.
	/// </param>
	private void Close(Tuple<CommResults, bool> result)
	{
		// Handlers and polling are stopped before the close command runs. When CanExecute is
		// false, both keep running.
		if (m_closeViewCommand!.CanExecute(result))
		{
			CloseHandlers();
			m_closeViewCommand.Execute(result);
		}
	}

	/// <summary>
	/// Closes the current meeting of this <see cref="ControlMeetingViewModel"/>, meaning that its parent <see cref="ControlMeetingView"/> will also be closed.
	/// </summary>
	/// <param name="closeInfo">Contains all information about how to close the meeting.</param>
	private void CloseMeeting(MeetingCloseInfo closeInfo)
	{
		// Same order as Close: stop handlers first, then close. Nothing happens when CanExecute is
		// false.
		if (m_closeMeetingCommand!.CanExecute(closeInfo))
		{
			CloseHandlers();
			m_closeMeetingCommand.Execute(closeInfo);
		}

	}

	/// <inheritdoc/>
	public void Destroy() => CloseHandlers();

	#endregion

	#region Melnotro Window Handler

	private void MouseMove(MouseEventArgs args)
	{
		// Moves less than 25 ms after the last forwarded one are dropped, not queued. The
		// timestamp is only advanced when a position could be calculated.
		if (m_melnotroWindowHandler is not null && DateTime.Now - m_lastMouseMoveEvent > m_mouseMoveEventDelay)
		{
			var position = m_device.IsComposerMode ? CalculateComposerPointerPosition(args) : CalculateMelnotroPointerPosition(args);
			if (position is not null)
			{
				m_lastMouseMoveEvent = DateTime.Now;

				// Reconciles the remote button state with the real left button, so a press or
				// release missed by ClickDown/ClickUp is sent before the move.
				var isClicked = args.LeftButton == MouseButtonState.Pressed;
				if (m_isClickActive && !isClicked)
				{
					m_melnotroWindowHandler.ClickUp(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, position);
					m_isClickActive = false;
				}
				else if (!m_isClickActive && isClicked)
				{
					m_melnotroWindowHandler.ClickDown(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, position);
					m_isClickActive = true;
				}

				// The move is sent after any reconciling click, so it carries the updated pressed
				// state.
				m_melnotroWindowHandler.MovePointer(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, position, m_isClickActive);
			}
		}

		args.Handled = true;
	}

	private void Scroll(MouseWheelEventArgs args)
	{
		if (m_melnotroWindowHandler is not null)
		{
			var position = m_device.IsComposerMode ? CalculateComposerPointerPosition(args) : CalculateMelnotroPointerPosition(args);
			// Horizontal scrolling is chosen while the middle button or either Shift key is held.
			var leftRight = CanScrollLeftRight(args);
			if (position is not null)
			{
				// Only the sign of Delta is used, so each wheel event is one scroll step. A Delta
				// of 0 scrolls down or right.
				if (args.Delta > 0)
				{
					if (leftRight) m_melnotroWindowHandler.ScrollLeft(position); else m_melnotroWindowHandler.ScrollUp(position);
				}
				else
				{
					if (leftRight) m_melnotroWindowHandler.ScrollRight(position); else m_melnotroWindowHandler.ScrollDown(position);
				}
			}
		}

		args.Handled = true;
	}

	private void TextInput(TextCompositionEventArgs args)
	{
		m_melnotroWindowHandler?.TextInput(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, args.Text);

		args.Handled = true;
	}

	/// <summary>
	/// Args are passed by ref so the handler can decide on Handled. Unlike the text and mouse
	/// commands, they are not marked handled here.
	/// </summary>
	private void PreviewKeyDown(KeyEventArgs args) => m_melnotroWindowHandler?.PreviewKeyDown(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, ref args);

	private void PreviewKeyUp(KeyEventArgs args) => m_melnotroWindowHandler?.PreviewKeyUp(m_meetingAppId, TARGETOUTPUT, m_adjustedMeetingWindowId, ref args);

	#region Calculations

	/// <summary>
	/// Calculates the current position of a pointer and returns a new <see cref="InputPosition"/> with it.
	/// </summary>
	/// <param name="args">Mouse event arguments containing the current local position.</param>
	/// <returns>The calculated position if <see cref="m_meetingWindow"/> isn't null, <see langword="null"/> otherwise.</returns>
	private InputPosition? CalculateMelnotroPointerPosition(MouseEventArgs args)
	{
		// Assumes the event source is a FrameworkElement; any other source throws
		// InvalidCastException.
		var element = (FrameworkElement)args.Source;
		var position = args.GetPosition(element);
		var meetingWindow = m_meetingWindow;
		if (meetingWindow is not null)
		{
			// Returns null until a meeting window is known, so input is dropped in that case.
			return CreateInputPosition(element, position, meetingWindow.X, meetingWindow.Y, meetingWindow.Width, meetingWindow.Height);
		}

		return null;
	}

	/// <summary>
	/// Calculates the current position of a pointer and returns a new <see cref="InputPosition"/> with it.
	/// </summary>
	/// <param name="args">Mouse event arguments containing the current local position.</param>
	/// <returns>The calculated position.</returns>
	private InputPosition? CalculateComposerPointerPosition(MouseEventArgs args)
	{
		var element = (FrameworkElement)args.Source;
		var position = args.GetPosition(element);
		// Composer meetings are always treated as full screen 1920x1080 at the origin.
		return CreateInputPosition(element, position, 0, 0, 1920, 1080);
	}

	/// <summary>
	/// Calculates the current position of a pointer and returns a new <see cref="InputPosition"/> with it.
	/// </summary>
	/// <param name="element">Element with the targeted coordinate system.</param>
	/// <param name="position">Absolute calculated position from given <see cref="MouseEventArgs"/>.</param>
	/// <param name="x">X position of the meeting window (ignored for generic meetings).</param>
	/// <param name="y">Y position of the meeting window (ignored for generic meetings).</param>
	/// <param name="width">Width of the meeting window (ignored for generic meetings; should always be 1920).</param>
	/// <param name="height">Height of the meeting window (ignored for generic meetings; should always be 1080).</param>
	/// <returns>The calculated position.</returns>
	private InputPosition CreateInputPosition(FrameworkElement element, Point position, ushort x, ushort y, ushort width, ushort height)
	{
		// Generic meetings should always ignore the window position & size
		if (m_isGenericMeetingWindow)
		{
			x = 0;
			y = 0;
			width = 1920;
			height = 1080;
		}

		// Device size is active screen size, element size is web browser size - need to fix positioning
		var xRatio = width / element.ActualWidth;
		var yRatio = height / element.ActualHeight;

		// The ushort casts drop fractional pixels.
		var clickX = (ushort)(position.X * xRatio);
		var clickY = (ushort)(position.Y * yRatio);
		// pointerX/Y are absolute device coordinates, while clickX/Y are relative to the meeting
		// window.
		var pointerX = (ushort)(x + clickX);
		var pointerY = (ushort)(y + clickY);
		// The high resolution values are always scaled to 1920x1080, whatever the window size. For
		// example, position.X 480 in a 960 wide element gives 960.
		var highResX = (ushort)(position.X * 1920d / element.ActualWidth);
		var highResY = (ushort)(position.Y * 1080d / element.ActualHeight);

		return new InputPosition(pointerX, pointerY, clickX, clickY, highResX, highResY);
	}

	/// <summary>
	/// Checks if current pressed keys <see cref="MouseEventArgs.MiddleButton"/> and if <see cref="Key.LeftShift"/> or <see cref="Key.RightShift"/> are pressed.
	/// </summary>
	/// <param name="args">Mouse wheel event arguments.</param>
	/// <returns><see langword="true"/> if the scroll should go left or right, <see langword="false"/> otherwise.</returns>
	private static bool CanScrollLeftRight(MouseWheelEventArgs args)
	{
		return args.MiddleButton == MouseButtonState.Pressed
			|| Keyboard.IsKeyDown(Key.LeftShift)
			|| Keyboard.IsKeyDown(Key.RightShift);
	}
	#endregion

	private void CloseHandlers()
	{
		m_melnotroWindowHandler?.StopMouseAndKeyboardEventHandling();
		// Clearing the handler turns all later input commands into no-ops, since each one checks
		// it first.
		m_melnotroWindowHandler = null;

		StopPolling();
	}
	#endregion
}
