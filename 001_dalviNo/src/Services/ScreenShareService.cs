/*
 * Streams local screens and windows to a network display device through two recorders: a main
 * stream the user drives, and a second "shared content" stream that is started automatically from
 * windows found on the desktop. The usual sequence is ExecutePrechecks, which runs the device
 * checks and sets m_device. Then InitScreenRecorder creates a recorder through the factory and
 * hooks its error events, Start opens a TCP stream to the device and sets the capture source, and
 * DisconnectAndCleanup tears it all down. Available sources come from walking monitors and
 * top-level windows with Win32 calls, filtered by CheckIfWindowIsValidSource. Two Polling
 * instances call UpdateSharedTeamsContentInfo and UpdateScreens, each recorder field has its own
 * lock, and a non-null m_device is what counts as initialized.
 */
using AudioSwitch.Classes;
using AudioSwitch.CoreAudioApi;
using NLog;
using Prism.Events;
using Prism.Mvvm;
using Prism.Modularity;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using dalviNo.Events;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.ScreenSharing;
using dalviNo.Models.VirtualScreen;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;

namespace dalviNo.Services
{
	/// <summary>
	/// Most state is per instance, but m_screenSources is static, so every instance reads and
	/// rewrites the same screen cache.
	/// </summary>
	public class ScreenShareService : BindableBase, IScreenShareService
	{
		#region Constants and private member variables

		/// <summary>
		/// Pixel tolerance for HasApproxSamePosition; the comparison is strict, so left/top offsets
		/// of up to 14 pixels still count as the same position.
		/// </summary>
		public const int		WINDOW_POSITION_TOLERANCE = 15;

		/// <summary>
		/// Process name that GetTeamsProcesses looks up; window owner process IDs are matched
		/// against these processes.
		/// </summary>
		private const string	MS_TEAMS_PROCESS_NAME = "ms-teams";
		/// <summary>
		/// Window class that GetSharedTeamsContentCandidates looks for to find highlight border
		/// windows.
		/// </summary>
		private const string	MS_TEAMS_SCREEN_BORDER_WINDOW_CLASS = "ScreenBorderWindow";

		/// <summary>
		/// Standard Win32 style bit, tested against GetWindowLongPtr(STYLE) in
		/// RemoveSpecialTeamsWindows.
		/// </summary>
		private const uint		WS_MAXIMIZEBOX = 0x00010000;
		/// <summary>
		/// Standard Win32 extended style bit, tested against GetWindowLongPtr(EXSTYLE) results in
		/// several filters.
		/// </summary>
		private const uint		WS_EX_TOPMOST = 0x00000008;

		private static readonly Logger					m_logger = LogManager.GetCurrentClassLogger();
		private readonly IDialogService					m_dialogService;
		private readonly IEventAggregator				m_eventAggregator;
		private readonly IScreenRecorderFactory			m_screenRecorderFactory;

		/// <summary>
		/// Keeps ScreenSource objects between GetSources calls, so a monitor whose area is
		/// unchanged keeps its instance and only gets a fresh screenshot.
		/// </summary>
		private static readonly List<ScreenSource>		m_screenSources = new List<ScreenSource>();
		/// <summary>
		/// Taken around main-recorder work in Start, SwitchSource, TogglePause and
		/// DisconnectAndCleanupStream1; the IsRunning/Source properties read m_recorder without it.
		/// </summary>
		private readonly object							m_recorderLock = new();
		/// <summary>
		/// Stream-2 counterpart of m_recorderLock; DisconnectAndCleanupStream1 takes it while
		/// already holding m_recorderLock, so where both are needed they are taken in that order.
		/// </summary>
		private readonly object							m_recorder2Lock = new();
		/// <summary>
		/// Poller wired to UpdateSharedTeamsContentInfo with a one-second TimeSpan.
		/// </summary>
		private readonly Polling						m_polling;
		/// <summary>
		/// Poller wired to UpdateScreens with a 500 ms TimeSpan.
		/// </summary>
		private readonly Polling						m_pollingScreens;
		/// <summary>
		/// Serialises UpdateScreens with StopPollingScreens, so a tick never runs while the
		/// snapshot is being cleared.
		/// </summary>
		private readonly object							m_pollingScreensLock = new();
		/// <summary>
		/// Set by ExecutePrechecks and cleared in the finally block of DisconnectAndCleanupStream1;
		/// its being non-null is IsInitialized.
		/// </summary>
		private Device									m_device = null;
		private ScreenRecorder							m_recorder = null;
		private ScreenRecorder							m_recorder2 = null;
		/// <summary>
		/// Default render device, captured in InitScreenRecorder when audio is included and no
		/// virtual audio device is installed; Start mutes it and cleanup unmutes it.
		/// </summary>
		private MMDevice								m_defaultAudioOutputDevice = null;
		private Touchback								m_touchbackHandler = null;
		/// <summary>
		/// Mute state of m_defaultAudioOutputDevice before Start muted it, so cleanup only unmutes
		/// a device that was unmuted to begin with.
		/// </summary>
		private bool									m_prevAudioMuteState = false;
		private bool									m_includeAudio = false;
		/// <summary>
		/// While true, UpdateSharedTeamsContentInfo neither creates nor automatically starts stream
		/// 2; it is set when stream 2 loses its connection or the close-window dialog is cancelled.
		/// </summary>
		private bool									m_pauseAutomaticStartStream2 = false;
		private bool									m_isRoomDisplayVisible = false;
		/// <summary>
		/// Filled by the background lookup in the constructor; empty until that finishes.
		/// </summary>
		private string									m_autoDisplayName = string.Empty;
		/// <summary>
		/// Output device that was active before audio was redirected to the virtual device;
		/// restored by DisconnectAndCleanupStream1.
		/// </summary>
		private MMDevice								m_prevAudioOutputDev = null;
		/// <summary>
		/// Re-entrancy guard for UpdateSharedTeamsContentInfo.
		/// </summary>
		private bool									m_updatingSharedContentInfo = false;
		/// <summary>
		/// Set when the user dismisses the select-shared-content dialog; stops it reappearing on
		/// every poll until the candidates change or stream 2 is switched.
		/// </summary>
		private bool									m_selectSharedContentCanceled = false;
		/// <summary>
		/// Snapshot of the virtual screen taken by StartPollingScreens; UpdateScreens compares
		/// against it and does nothing while it is null.
		/// </summary>
		private ScreenInfo								m_previousVirtualScreenData = null;

		#endregion

		#region Properties

		public bool IsInitialized
		{
			// True from a successful ExecutePrechecks (or any stream-2 precheck) until
			// DisconnectAndCleanupStream1 clears m_device.
			get { return m_device != null; }
		}

		public List<ICaptureSource> Sources
		{
			get
			{
				// Every read re-enumerates monitors and windows and retakes screenshots, so each
				// access costs a full scan.
				return GetSources();
			}
		}

		public bool IsSharedInMeeting
		{
			get; set;
		}

		public bool IsSharedStaticImageSource
		{
			get
			{
				lock (m_recorderLock)
				{
					// Compares the main source's Title with the literal "StaticImage".
					return Source != null && Source.Title.Equals("StaticImage");
				}
			}
		}

		#region Main

		public bool IsRecorderInitialized
		{
			get { return m_recorder != null; }
		}

		public bool IsRunning
		{
			// A recorder can exist, created by InitScreenRecorder, before any source is set, so
			// IsRecorderInitialized may be true while this is false.
			get { return IsRecorderInitialized && m_recorder.Source != null; }
		}

		public ICaptureSource Source
		{
			get
			{
				if (!IsRunning)
					return null;
				return m_recorder.Source;
			}
		}

		public bool IsPaused
		{
			get { return IsRunning && m_recorder.IsPaused; }
		}

		public string DisplayName
		{
			get
			{
				// Use the automatically detected (domain) user name if enabled.
				// Fallback: Windows user name
				if (Settings.Default.ScreenShareAutoDisplayName)
				{
					// Can return an empty string if the background lookup started in the
					// constructor has not finished yet.
					return m_autoDisplayName;
				}
				else if (!string.IsNullOrEmpty(Settings.Default.ScreenShareDisplayName))
				{
					return Settings.Default.ScreenShareDisplayName;
				}
				// Reached when auto naming is off and no display name is configured.
				return Environment.UserName;
			}
		}

		#endregion

		#region Shared Content

		public bool IsRecorder2Initialized
		{
			get { return m_recorder2 != null; }
		}

		public bool IsRunningStream2
		{
			get { return IsRecorder2Initialized && m_recorder2.Source != null; }
		}

		public ICaptureSource SourceStream2
		{
			get
			{
				if (!IsRunningStream2)
					return null;
				return m_recorder2.Source;
			}
		}

		public bool IsPausedStream2
		{
			get { return IsRunningStream2 && m_recorder2.IsPaused; }
		}

		public string DisplayNameStream2
		{
			get { return Resources.screen_share__shared_content__title; }
		}

		#endregion

		#endregion

		#region Constructor

		public ScreenShareService(IDialogService dialogService, IEventAggregator eventAggregator, IScreenRecorderFactory screenRecorderFactory)
		{
			_ = (System.Windows.Application.Current as Prism.Unity.PrismApplication)?.Container;

			m_dialogService = dialogService;
			m_eventAggregator = eventAggregator;
			m_screenRecorderFactory = screenRecorderFactory;

			// Keeps m_isRoomDisplayVisible current; UpdateSharedTeamsContentInfo uses it to hold
			// back the fallback selection dialog.
			m_eventAggregator.GetEvent<CameraBackEvent>().Subscribe(OnCameraBackEvent);

			if (Settings.Default.ScreenShareAutoDisplayName)
			{
				const string locFunctionName = $"{nameof(ScreenShareService)}.AutoDisplayName";

				// The lookup runs off the calling thread. The 2000 ms token only cancels the task
				// if it has not started by then; once running, the lookup is not interrupted.
				Task.Run(() =>
				{
					try
					{
						return UserPrincipal.Current.DisplayName;
					}
					catch (Exception e)
					{
						if (e is PrincipalServerDownException)
						{
							m_logger.Info($"{locFunctionName}: Principal server is down -> Can't detect logged in domain user");
						}
						else
						{
							m_logger.Error(e, $"{locFunctionName}: Could not detect logged in domain user");
						}
						// Every error becomes an empty result, so the continuation falls back to
						// the Windows user name instead of faulting.
						return string.Empty;
					}
				}, new CancellationTokenSource(2000).Token)
				.ContinueWith(t =>
				{
					// IsCanceled is tested first, so t.Result is never read on a cancelled task,
					// where it would throw; a cancelled or empty result ends in the
					// Environment.UserName fallback.
					if (!t.IsCanceled && !string.IsNullOrEmpty(t.Result))
					{
						m_autoDisplayName = t.Result;
						m_logger.Info(locFunctionName + ": " + m_autoDisplayName + " (Domain user)");
					}
					else if (string.IsNullOrEmpty(m_autoDisplayName))
					{
						m_autoDisplayName = Environment.UserName;
						m_logger.Info(locFunctionName + ": " + m_autoDisplayName + " (User name fallback)");
					}
				});
			}

			// The two pollers share m_device as captured here and are started and stopped through
			// StartPollingTeamsContent/StopPollingTeamsContent and
			// StartPollingScreens/StopPollingScreens.
			m_polling = new Polling(nameof(ScreenShareService), () => StartPollingTeamsContent(), StopPollingTeamsContent, m_device, null, UpdateSharedTeamsContentInfo, TimeSpan.FromSeconds(1), 0);
			m_pollingScreens = new Polling(nameof(ScreenShareService) + ".Screens", () => StartPollingScreens(), StopPollingScreens, m_device, null, UpdateScreens, TimeSpan.FromMilliseconds(500), 0);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Builds the source list in this order: monitors sorted by ScreenNumber, an optional
		/// virtual-screen placeholder, then windows in EnumWindows order with special windows
		/// removed. Example: with monitors A and B cached as 1 and 2, unplugging A makes B index 0,
		/// so B is renumbered 1 in the unchanged-area branch and A is dropped from the cache.
		/// </summary>
		private static List<ICaptureSource> GetSources()
		{
			List<ICaptureSource> result = new List<ICaptureSource>();

			// Add screens
			List<Screen> screens = GetAllScreens();
			for (int i = 0; i < screens.Count; ++i)
			{
				// Cached sources are matched to monitors by device name only; the area check below
				// decides between reusing and replacing.
				var source = m_screenSources.FirstOrDefault(x => x.PhysicalScreen.DeviceName == screens[i].DeviceName);
				if (source == null)
				{
					// ScreenNumber is 1-based and follows GetAllScreens order.
					m_screenSources.Add(new ScreenSource(screens[i], i + 1));
				}
				else if (!source.WorkingArea.Equals(screens[i].WorkingArea) || !source.Bounds.Equals(screens[i].Bounds))
				{
					// The area changed, create a new source.
					m_screenSources.Remove(source);
					// A monitor whose work area or bounds changed gets a new ScreenSource instead
					// of an updated one.
					m_screenSources.Add(new ScreenSource(screens[i], i + 1));
				}
				else
				{
					// Otherwise, update screenshot and ScreenNumber
					source.Screenshot = source.CreateScreenshot();
					// Renumbering handles monitors whose position in the enumeration shifted.
					source.ScreenNumber = i + 1;
				}
			}

			// Determine screens that needs to be removed.
			var screensToDelete = m_screenSources.Where(currentSrc => !screens.Exists(newSrc => newSrc.DeviceName.Equals(currentSrc.PhysicalScreen.DeviceName))).ToList();
			// Drops cached sources whose device name no longer appears among the current monitors.
			m_screenSources.RemoveAll(x => screensToDelete.Contains(x));

			result.AddRange(m_screenSources.OrderBy(x => x.ScreenNumber));

			// Add virtual screen default placeholder if GIA has been initialized
			if (GraphicsAdapterInterface.Instance.Initialized && GraphicsAdapterInterface.Instance.GetVirtualMonitorList().Count == 0)
			{
				// Added only when the adapter interface is initialized but reports no virtual
				// monitors, so the user can choose to create one.
				result.Add(new VirtualScreenSource(VirtualScreenState.Installed_NoMonitor));
			}

			// Add application windows
			var teamsProcesses = GetTeamsProcesses();
			// The callback returns true on every window so enumeration always continues; a window
			// is added only if WindowSource initializes and the filter passes with own-process
			// windows hidden.
			NativeMethods.EnumWindows(new NativeMethods.EnumWindowsProc(delegate (IntPtr hwnd, IntPtr param)
			{
				WindowSource windowSource = new WindowSource(hwnd);
				if (windowSource.Initialized && CheckIfWindowIsValidSource(hwnd, teamsProcesses, true))
				{
					result.Add(windowSource);
				}
				return true;
			}), IntPtr.Zero);

			// Runs after enumeration because it filters on titles of the already built
			// WindowSource entries.
			RemoveSpecialTeamsWindows(result);

			return result;
		}

		private static void RemoveSpecialTeamsWindows(List<ICaptureSource> result)
		{
			// Candidates are picked by a substring match on the title.
			var teamsWindows = result.FindAll(s => s.Title.Contains("Microsoft Teams"));
			foreach (var teamsWindow in teamsWindows)
			{
				ulong style = (ulong)NativeMethods.GetWindowLongPtr((teamsWindow as WindowSource).Hwnd, NativeMethods.WINDOWLONGPTR_FLAGS.STYLE).ToInt64();
				ulong exStyle = (ulong)NativeMethods.GetWindowLongPtr((teamsWindow as WindowSource).Hwnd, NativeMethods.WINDOWLONGPTR_FLAGS.EXSTYLE).ToInt64();
				bool hasMaximizeBox = (style & WS_MAXIMIZEBOX) != 0;
				bool isTopmostWindow = (exStyle & WS_EX_TOPMOST) != 0;
				// A window is removed only when both hold: no maximize-box bit (0x00010000) in its
				// style and the topmost bit (0x8) in its extended style.
				if (!hasMaximizeBox && isTopmostWindow)
				{
					result.Remove(teamsWindow);
				}
			}
		}

		private static List<Screen> GetAllScreens()
		{
			List<Screen> screens = new List<Screen>();

			// Monitors whose GetMonitorInfo call fails are skipped, so the list can be shorter
			// than the number of attached monitors.
			NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate (IntPtr hMonitor, IntPtr hdcMonitor, ref NativeMethods.RECT lprcMonitor, IntPtr dwData)
			{
				NativeMethods.MONITORINFOEX info = NativeMethods.MONITORINFOEX.Create();
				if (NativeMethods.GetMonitorInfo(hMonitor, ref info))
				{
					// RECT edges become a Rectangle, e.g. Left 1920 and Right 3840 give width
					// 1920.
					Rectangle monitorInPixel = new Rectangle(
						x: info.WorkArea.Left,
						y: info.WorkArea.Top,
						width: info.WorkArea.Right - info.WorkArea.Left,
						height: info.WorkArea.Bottom - info.WorkArea.Top);

					// The work area is mapped to a Screen through Screen.FromRectangle, so each
					// entry is a WinForms Screen whose Bounds cover the full monitor.
					Screen monitor = Screen.FromRectangle(Screen.GetWorkingArea(monitorInPixel));

					screens.Add(monitor);
				}
				return true;
			}, IntPtr.Zero);

			return screens;
		}

		private static bool CheckIfWindowIsValidSource(IntPtr hwnd, List<Process> teamsProcesses, bool hideVAppWindows = true)
		{
			// Filters run cheapest first, and each rejection returns false at once.
			if (hwnd == IntPtr.Zero || !NativeMethods.IsWindowVisible(hwnd))
				return false;

			// Prevent self capturing
			NativeMethods.GetWindowThreadProcessId(hwnd, out int processId);
			// hideVAppWindows is false when GetSharedTeamsContentCandidates checks the window
			// under a border, so this application's own windows can be candidates there.
			if (hideVAppWindows && processId == Environment.ProcessId)
			{
				return false;
			}

			ulong exStyle = (ulong)NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.WINDOWLONGPTR_FLAGS.EXSTYLE).ToInt64();

			// The popup-plus-topmost rejection applies only to windows owned by one of the
			// processes passed in.
			if (teamsProcesses.Find(p => p.Id == processId) != null)
			{
				// Remove background window for blur effect
				ulong style = (ulong)NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.WINDOWLONGPTR_FLAGS.STYLE).ToInt64();
				bool isPopupWindow = (style & NativeMethods.WS_POPUP) != 0;
				bool isTopmostWindow = (exStyle & WS_EX_TOPMOST) != 0;
				if (isPopupWindow && isTopmostWindow)
				{
					return false;
				}
			}

			var visitedHwnd = IntPtr.Zero;
			// GetAncestor with ROOTOWNER returns the window itself for unowned windows, so the
			// walk below runs only for owned windows.
			var popupHwnd = NativeMethods.GetAncestor(hwnd, NativeMethods.ANCESTOR_FLAGS.ROOTOWNER);

			if (popupHwnd != hwnd)
			{
				while (popupHwnd != visitedHwnd)
				{
					visitedHwnd = popupHwnd;
					// Follows last-active popups from the root owner until one is visible or the
					// walk reaches a window whose last active popup is itself.
					popupHwnd = NativeMethods.GetLastActivePopup(visitedHwnd);
					if (NativeMethods.IsWindowVisible(popupHwnd)) { break; }
				}

				// Reached only for owned windows; visitedHwnd is the last window visited by the walk, and
				// anything other than hwnd means a different window stands in for this one in the
				// task list.
				if (visitedHwnd != hwnd)
				{
					return false;
				}
			}

			// Tool windows are rejected.
			if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0)
			{
				return false;
			}

			// Cloaked windows are hidden by DWM even though IsWindowVisible reports them visible.
			NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWM_WINDOW_ATTRIBUTE.CLOAKED, out bool isCloaked, Marshal.SizeOf(typeof(bool)));

			if (isCloaked)
			{
				return false;
			}

			NativeMethods.RECT r;
			try
			{
				// Extended frame bounds give the visible frame; GetWindowRect is the fallback when
				// the DWM call returns a nonzero HRESULT or throws.
				if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWM_WINDOW_ATTRIBUTE.EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(NativeMethods.RECT))) != 0)
				{
					NativeMethods.GetWindowRect(hwnd, out r);
				}
			}
			catch (Exception)
			{
				NativeMethods.GetWindowRect(hwnd, out r);
			}

			// skip some "invalid" windows
			var width = r.Right - r.Left;
			var height = r.Bottom - r.Top;

			// Zero-width or zero-height windows are rejected.
			if (width == 0 || height == 0)
				return false;

			// Minimized windows are accepted before the on-screen test, because their rectangle
			// lies off-screen while minimized.
			if (NativeMethods.IsIconic(hwnd))
			{
				return true;
			}
			// SystemInformation.VirtualScreen bounds all monitors; a partial overlap is enough.
			return SystemInformation.VirtualScreen.IntersectsWith(new System.Drawing.Rectangle(r.Left, r.Top, width, height));
		}

		/// <summary>
		/// Creates the recorder for one stream and reuses an existing one when the device is
		/// already set. The stream-2 path clears m_pauseAutomaticStartStream2 and skips touchback
		/// and audio routing. The main path may start touchback listeners, dropping them if they
		/// fail, then sets up audio before creating m_recorder.
		/// </summary>
		public ScreenShareResult InitScreenRecorder(Device device, bool includeAudio = false, bool isForStream2 = false, StillImages stillImage = StillImages.Default)
		{
			const string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(InitScreenRecorder)}";

			if (isForStream2)
			{
				// Share dialog was permanently open to detect shared content.
				// -> Screen share is already initialized (even if screen sharing is not actively running)
				if (IsInitialized && IsRecorder2Initialized)
				{
					return ScreenShareResult.OK;
				}

				m_pauseAutomaticStartStream2 = false;
				// The stream-2 path never touches m_includeAudio, so audio restore in cleanup
				// depends only on the main stream.
				return StartScreenRecorder(ref m_recorder2, includeAudio, device.Supports4K, true, stillImage);
			}

			// Share dialog was permanently open to detect shared content.
			// -> Screen share is already initialized (even if screen sharing is not actively running)
			if (IsInitialized && IsRecorderInitialized)
			{
				return ScreenShareResult.OK;
			}

			if (Settings.Default.ScreenShareTouchbackEnable)
			{
				// A touchback handler that fails to start is discarded, and sharing continues
				// without it.
				m_touchbackHandler = new Touchback(device);
				if (!m_touchbackHandler.StartListeners())
				{
					m_logger.Warn(locFunctionName + ": Wasn't able to start touchback -> Still continue");
					m_touchbackHandler = null;
				}
			}

			m_prevAudioOutputDev = null;
			m_includeAudio = includeAudio;
			// Audio setup takes one of two paths: redirect output to the virtual audio device and
			// remember the previous device, or remember the default render device so Start can
			// mute it.
			if (m_includeAudio)
			{
				if (AudioController.IsVirtualAudioDeviceInstalled())
				{
					// A null return means no switch took place, so nothing will be restored at
					// cleanup.
					m_prevAudioOutputDev = AudioController.SetAudioOutputDeviceToWVVirtualAudio();
					if (m_prevAudioOutputDev != null)
					{
						m_logger.Info(locFunctionName + ": Changed audio output device to WV virtual audio device");
					}
				}
				else
				{
					try
					{
						// A failure leaves m_defaultAudioOutputDevice null, so Start skips muting.
						m_defaultAudioOutputDevice = EndPoints.GetDefaultMMDevice(EDataFlow.eRender);
					}
					catch (Exception)
					{
						m_logger.Warn(locFunctionName + ": Unable to detect default audio output device -> Still continue");
					}
				}
			}

			return StartScreenRecorder(ref m_recorder, includeAudio, device.Supports4K, false, stillImage);
		}

		/// <summary>
		/// Fills either recorder field through the ref parameter. On a null or uninitialized
		/// recorder, or on an exception, it tears down that stream and returns
		/// ScreenRecorderInitFailed; on success it subscribes the four error events that the
		/// ScreenRecorder_* handlers handle.
		/// </summary>
		private ScreenShareResult StartScreenRecorder(ref ScreenRecorder recorder, bool includeAudio, bool deviceSupports4K, bool isForStream2 = false, StillImages stillImage = StillImages.Default)
		{
			string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(StartScreenRecorder)}" +
				$"({(includeAudio ? "with audio" : "no audio")}{(isForStream2 ? ", shared content)" : ")")}";
			try
			{
				// Configured maximum sizes apply only when both the setting and the device allow
				// 4K; otherwise the size is capped at 1920x1080, e.g. a 4K setting with a non-4K
				// device still gets 1920x1080.
				if (Settings.Default.ScreenShareUse4K
					&& deviceSupports4K)
				{
					recorder = m_screenRecorderFactory.CreateRecorder(
						isForStream2,
						includeAudio,
						Settings.Default.ScreenShareQuality,
						Settings.Default.ScreenShareMaxWidth,
						Settings.Default.ScreenShareMaxHeight,
						Settings.Default.ScreenShareFramerate,
						8,
						Settings.Default.ScreenShareShowStats,
						Settings.Default.ScreenShareStatsInterval,
						LoggingSettings.Default.LogScreenShareFFmpegMessages,
						LoggingSettings.Default.LogScreenShareGrabberTimestamps,
						LoggingSettings.Default.LogScreenShareMuxerTimestamps,
						stillImage
					);
				}
				else
				{
					recorder = m_screenRecorderFactory.CreateRecorder(
						isForStream2,
						includeAudio,
						Settings.Default.ScreenShareQuality,
						1920,
						1080,
						Settings.Default.ScreenShareFramerate,
						8,
						Settings.Default.ScreenShareShowStats,
						Settings.Default.ScreenShareStatsInterval,
						LoggingSettings.Default.LogScreenShareFFmpegMessages,
						LoggingSettings.Default.LogScreenShareGrabberTimestamps,
						LoggingSettings.Default.LogScreenShareMuxerTimestamps,
						stillImage
					);
				}

				// For the main stream, DisconnectAndCleanup(false) also tears down stream 2 and
				// clears m_device.
				if (recorder == null || !recorder.Initialized)
				{
					DisconnectAndCleanup(isForStream2);
					m_logger.Error(locFunctionName + ": Failed to create and initialize screen recorder");
					return ScreenShareResult.ScreenRecorderInitFailed;
				}

				// These are unsubscribed in DisconnectAndCleanupStream1/2 before the field is set
				// to null.
				recorder.CaptureError += ScreenRecorder_CaptureError;
				recorder.CaptureScreenError += ScreenRecorder_CaptureScreenError;
				recorder.WindowLostError += ScreenRecorder_WindowLostError;
				recorder.ConnectionLost += ScreenRecorder_ConnectionLost;
				return ScreenShareResult.OK;
			}
			catch (Exception e)
			{
				DisconnectAndCleanup(isForStream2);
				m_logger.Error(e, locFunctionName + ": Failed to create screen recorder");
				return ScreenShareResult.ScreenRecorderInitFailed;
			}
		}

		/// <summary>
		/// A running stream of the requested kind is torn down first, so prechecks always start
		/// from a disconnected stream.
		/// </summary>
		public ScreenShareResult ExecutePrechecks(Device device, bool enableMirroring = false, bool isForStream2 = false)
		{
			// Make sure to cleanup old connection before attempting to prepare a new one
			if ((!isForStream2 && IsRunning)
				|| (isForStream2 && IsRunningStream2))
			{
				// A main-stream teardown here also stops stream 2 and clears m_device before the
				// checks run.
				DisconnectAndCleanup(isForStream2);
			}

			var result = CheckMelnotroPreconditions(device, enableMirroring, isForStream2);
			// == binds tighter than |, so the device is kept when the checks return OK, or for
			// stream 2 whatever the result; otherwise m_device becomes null and IsInitialized
			// turns false.
			m_device = result == ScreenShareResult.OK | isForStream2 ? device : null;

			return result;
		}

		/// <summary>
		/// Runs device commands in sequence (presentation mode, mirroring, PIN mode, login,
		/// StartvCast); any command that reports a communication failure ends the checks.
		/// </summary>
		private ScreenShareResult CheckMelnotroPreconditions(Device dev, bool enableMirroring = false, bool isForStream2 = false)
		{
			ScreenShareResult result = ScreenShareResult.OK;
			CommResults commResults;

			// ------------------- Check Melnotro general settings ------------------

			// --- Check that Melnotro lecture-mode is allowed

			commResults = dev.Commands.GetPresentationMode(dev, out var presentationMode, out var layoutlocked);
			// Any non-OK reply maps to ConnectionError.
			if (commResults != CommResults.OK)
			{
				return ScreenShareResult.ConnectionError;
			}

			// Lecture mode with an unlocked layout needs mirroring: with enableMirroring it is
			// switched on, otherwise the caller gets MirrorSourceNotOpen.
			if (presentationMode == PresentationMode.Lecture
				&& !layoutlocked)
			{
				if (enableMirroring)
				{
					commResults = dev.Commands.SetMirroring(dev, true);
					if (commResults != CommResults.OK)
					{
						return ScreenShareResult.ConnectionError;
					}
				}
				else
				{
					return ScreenShareResult.MirrorSourceNotOpen;
				}
			}

			bool hasValidPIN = true;
			if (dev.SupportsvCastPIN)
			{
				// --- Check that PIN query is enabled

				commResults = dev.Commands.GetvCastPasswordMode(dev, out var pwMode);
				if (commResults != CommResults.OK)
				{
					return ScreenShareResult.ConnectionError;
				}

				// The login checks run only when the device supports the PIN and its password mode
				// is PIN.
				if (pwMode == VCastPasswordMode.PIN)
				{
					commResults = dev.Commands.GetRemotePassword(dev, out var loginRequired);
					if (commResults != CommResults.OK)
					{
						return ScreenShareResult.ConnectionError;
					}

					commResults = dev.Commands.GetLoginLevel(dev, out var loginLevel);
					if (commResults != CommResults.OK)
					{
						return ScreenShareResult.ConnectionError;
					}

					// A login is needed when the device reports no login required, or when the
					// access level is neither User nor Admin.
					if (!loginRequired
						|| (loginLevel != AccessLevel.User && loginLevel != AccessLevel.Admin))
					{
						hasValidPIN = false;
						bool pinResult = false;
						// pinResult is read right after ShowLogin returns, so only a result the
						// callback has set by then counts.
						m_dialogService.ShowLogin(dev, true,
							(dlgResult) =>
							{
								pinResult = dlgResult.Result == ButtonResult.OK;
							});

						if (!pinResult)
						{
							return ScreenShareResult.PINRequired;
						}
					}
				}
			}

			// -------------------- Check vCast preconditions  --------------------

			if (hasValidPIN)
			{
				// Runs only when no login dialog was shown: a confirmed dialog leaves hasValidPIN
				// false, so StartvCast is skipped and OK is returned. Err_Connection maps to
				// ConnectionError and any other failure to PINRequired.
				commResults = dev.Commands.StartvCast(dev, isForStream2 ? DisplayNameStream2 : DisplayName, string.Empty);
				if (commResults == CommResults.Err_Connection)
				{
					return ScreenShareResult.ConnectionError;
				}
				if (commResults != CommResults.OK)
				{
					return ScreenShareResult.PINRequired;
				}
			}

			return result;
		}

		/// <summary>
		/// Opens an IPv4 TCP connection with Nagle disabled (NoDelay) and returns it wrapped in a
		/// NetworkStream, or null on timeout or failure.
		/// </summary>
		private NetworkStream ConnectToDevice(IPAddress ip, int port)
		{
			string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(ConnectToDevice)}({ip}:{port})";

			var endPoint = new IPEndPoint(ip, port);
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
			{
				NoDelay = true
			};

			// The connect is cancelled after the RallaRenConnectionTimeout setting; both a timeout
			// and a refused connection end in the check below and return null.
			Task connectTask = socket.ConnectAsync(endPoint, new CancellationTokenSource(Settings.Default.RallaRenConnectionTimeout).Token).AsTask();
			try
			{
				// Wait throws AggregateException on cancellation or connect failure; the catch
				// lets the socket state decide below.
				if (!connectTask.IsCompleted)
					connectTask.Wait();
			}
			catch (AggregateException)
			{
				// Timeout and connection failures are evaluated below
			}

			// IsCanceled covers the timeout and !Connected covers refused or failed connects; the
			// socket is closed before returning null.
			if (connectTask.IsCanceled || !socket.Connected)
			{
				socket.Close();
				m_logger.Error(locFunctionName + ": Error while trying to connect to device (Connection Timeout)");
				return null;
			}

			// Get used local port 0->65,535 (from IPv4-end point)
			// Ephemeral ports are from 49,152 to 65,535.
			m_logger.Info($"{locFunctionName}: Successfully connected from {((IPEndPoint)(socket.LocalEndPoint)).Address}:{((IPEndPoint)(socket.LocalEndPoint)).Port}");
			// ownsSocket is true, so disposing the stream also closes the socket.
			return new NetworkStream(socket, true);
		}

		public ScreenShareResult Start(ICaptureSource source, bool isForStream2 = false)
		{   
	
			ScreenShareResult result = ScreenShareResult.NotInitialized;
			// Both streams need m_device, which ExecutePrechecks sets.
			if (!IsInitialized)
				return result;

			string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(Start)}{(isForStream2 ? "(Stream2)" : string.Empty)}";

			if (isForStream2)
			{
				lock (m_recorder2Lock)
				{
					result = Start(ref m_recorder2, source, true);
				}
			}
			else
			{
				lock (m_recorderLock)
				{
					result = Start(ref m_recorder, source, false);
				}

				// Audio handling runs only for the main stream and only after a successful start.
				if (result == ScreenShareResult.OK)
				{
					// If the recorder reports that audio did not initialize, the result becomes
					// AudioError, but the stream stays started.
					if (m_recorder.IsAudioSuccessfullyInitialized)
					{
						if (m_includeAudio)
						{
							// Local volume
							SetVolume(Settings.Default.ScreenShareDefaultVolume);

							// Mute local speaker output
							if (m_defaultAudioOutputDevice != null)
							{
								// The previous mute state is saved before muting so cleanup can
								// restore it.
								m_prevAudioMuteState = m_defaultAudioOutputDevice.AudioEndpointVolume.Mute;
								if (!m_prevAudioMuteState)
								{
									m_defaultAudioOutputDevice.AudioEndpointVolume.Mute = true;
									m_logger.Info(locFunctionName + ": Local audio playback muted");
								}
							}
						}
					}
					else
					{
						result = ScreenShareResult.AudioError;
					}
				}
			}

			return result;
		}

		private ScreenShareResult Start(ref ScreenRecorder recorder, ICaptureSource source, bool isForStream2)
		{
			// Check that device is selected & has screen share activated
			if (recorder == null
				|| !IsInitialized)
				return ScreenShareResult.NotInitialized;

			// Establish a common stream, the server will sort out which event is sent to which encoder instance.
			// (Stream2 messages are prefixed by byte 2)
			var ip = m_device.Address;
			// A ScreenShareHostOverride setting that parses as an IP address replaces the device
			// address; anything unparsable is ignored.
			if (!string.IsNullOrEmpty(Settings.Default.ScreenShareHostOverride)
				&& IPAddress.TryParse(Settings.Default.ScreenShareHostOverride, out var newIP))
			{
				ip = newIP;
			}

			NetworkStream mainStream = ConnectToDevice(ip, Settings.Default.ScreenSharePort);
			// A failed connect tears down this stream and reports ConnectionTimeout, whatever the
			// cause.
			if (mainStream == null)
			{
				DisconnectAndCleanup(isForStream2);
				return ScreenShareResult.ConnectionTimeout;
			}

			FileStream rawFileWriter = null;
			// Dump files go to App.AppDataPath under a timestamped name ending in
			// "_stream-dump.mkv", or "_stream2-dump.mkv" for stream 2.
			if (Settings.Default.ScreenShareWriteToFile)
			{
				// --- FOR TEST PURPOSES -------
				rawFileWriter = File.Create(Path.Combine(App.AppDataPath, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_stream{(isForStream2 ? "2" : string.Empty)}-dump.mkv"));
			}

			// The recorder gets its output stream before the source is set; a failed source switch
			// afterwards tears the stream down again.
			recorder.Start(mainStream, rawFileWriter);

			if (!SwitchSource(ref recorder, source))
			{
				DisconnectAndCleanup(isForStream2);
				return ScreenShareResult.SetSourceFailed;
			}

			return ScreenShareResult.OK;
		}

		/// <summary>
		/// The sender's reference tells the main recorder from stream 2. Errors on stream 2 only
		/// tear that stream down, with no event published.
		/// </summary>
		public void ScreenRecorder_CaptureError(object sender, EventArgs e)
		{
			if (sender is not ScreenRecorder recorder)
			{
				return;
			}

			// Is screen share running AND calling object the "Main" instance?
			if (recorder == m_recorder)
			{
				// The source is read under the lock before cleanup, because cleanup sets
				// m_recorder to null; the event then reports the lost source.
				ICaptureSource oldSource = null;
				lock (m_recorderLock)
				{
					oldSource = m_recorder.Source;
				}

				DisconnectAndCleanup();
				m_eventAggregator.GetEvent<ScreenShareEvent>().Publish(new ScreenShareEventArgs(ScreenShareError.Capture, oldSource));
			}
			else
			{
				DisconnectAndCleanup(true);
			}
		}

		/// <summary>
		/// Tries to keep the main stream alive after a frame capture failure by rebuilding its
		/// screen source. For stream 2 it only tears that stream down.
		/// </summary>
		public void ScreenRecorder_CaptureScreenError(object sender, EventArgs e)
		{
			if (sender is not ScreenRecorder recorder)
			{
				return;
			}

			if (recorder == m_recorder)
			{
				ICaptureSource oldSource = null;
				lock (m_recorderLock)
				{
					oldSource = m_recorder.Source;
				}

				string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(ScreenRecorder_CaptureScreenError)} (Current source: {oldSource.CaptureName})";
				m_logger.Info(locFunctionName + ": Capturing next frame failed, start retry");

				// A virtual source is matched by VirtualScreenSource.MANUFACTURER_ID in the
				// display's device path, a physical one by display name; other source kinds leave
				// ourDisplay null.
				var displays = WindowsDisplayAPI.Display.GetDisplays();
				WindowsDisplayAPI.Display ourDisplay = null;
				if (oldSource is VirtualScreenSource)
				{
					ourDisplay = displays.FirstOrDefault(d => d.DevicePath.Contains(VirtualScreenSource.MANUFACTURER_ID));
				}
				else if (oldSource is ScreenSource oldScreenSource)
				{
					ourDisplay = displays.FirstOrDefault(d => d.DisplayName.Equals(oldScreenSource.PhysicalScreen.DeviceName));
				}

				// With no matching display, the stream is left running unchanged and only a
				// warning is logged.
				if (ourDisplay == null)
				{
					m_logger.Warn(locFunctionName + ": Screen was removed from desktop");
					return;
				}

				var screen = Screen.AllScreens.Where(s => s.DeviceName.Equals(ourDisplay.DisplayName)).FirstOrDefault();
				if (screen != null)
				{
					// The rebuilt source gets ScreenNumber 0 and replaces the main source through
					// the public SwitchSource.
					ScreenSource newSource = new ScreenSource(screen, 0);
					if (newSource == null)
					{
						m_logger.Warn(locFunctionName + ": Unable to find screen " + ourDisplay.DisplayName);
						return;
					}

					locFunctionName = $"{nameof(ScreenShareService)}.{nameof(ScreenRecorder_CaptureScreenError)} (New source: {newSource.CaptureName})";

					if (!SwitchSource(newSource))
					{
						m_logger.Warn(locFunctionName + ": Rebuilding video pipeline failed");
						return;
					}

					m_logger.Info(locFunctionName + ": Successfully rebuilt video pipeline, continue capturing next frame");
				}
				else
				{
					m_logger.Warn(locFunctionName + ": Screen was removed from desktop");
				}
			}
			else
			{
				DisconnectAndCleanup(true);
			}
		}

		public void ScreenRecorder_WindowLostError(object sender, EventArgs e)
		{
			if (sender is not ScreenRecorder recorder)
			{
				return;
			}

			// Is screen share running AND calling object the "Main" instance?
			if (recorder == m_recorder)
			{
				ICaptureSource oldSource = null;
				lock (m_recorderLock)
				{
					oldSource = m_recorder.Source;
				}

				// For the main stream a lost window does not end sharing: a static image is shown
				// and WindowLost is published with the old source.
				SwitchSource(new StaticImageSource());
				m_eventAggregator.GetEvent<ScreenShareEvent>().Publish(new ScreenShareEventArgs(ScreenShareError.WindowLost, oldSource));
			}
			else
			{
				DisconnectAndCleanup(true);
			}
		}

		public void ScreenRecorder_ConnectionLost(object sender, EventArgs e)
		{
			if (sender is not ScreenRecorder recorder)
			{
				return;
			}
			
			// Is screen share running AND calling object the "Main" instance?
			if (recorder == m_recorder)
			{
				DisconnectAndCleanup();
				m_eventAggregator.GetEvent<ScreenShareEvent>().Publish(new ScreenShareEventArgs(ScreenShareError.ConnectionLost));
			}
			else
			{
				// Only stream 2 is torn down here; setting the flag after DisconnectAndCleanup
				// (which clears it) stops the poll from restarting stream 2 automatically.
				DisconnectAndCleanup(true);
				// If the user "manually" starts again => Start stream2 (shared content) again!
				m_pauseAutomaticStartStream2 = true;
			}
		}

		/// <summary>
		/// A null source is a no-op that returns true. Switching stream 2 explicitly clears
		/// m_pauseAutomaticStartStream2.
		/// </summary>
		public bool SwitchSource(ICaptureSource newSource, bool isForStream2 = false)
		{
			if (newSource != null)
			{
				if (isForStream2)
				{
					lock (m_recorder2Lock)
					{
						m_pauseAutomaticStartStream2 = false;
						return SwitchSource(ref m_recorder2, newSource);
					}
				}
				else
				{
					lock (m_recorderLock)
					{
						return SwitchSource(ref m_recorder, newSource);
					}
				}
			}
			return true;
		}

		private bool SwitchSource(ref ScreenRecorder recorder, ICaptureSource newSource)
		{
			// A null recorder also returns true without switching.
			if (recorder != null)
			{
				// Create virtual screen if required (and not already created)
				if (VirtualScreenSource.GetVirtualScreen() == null
					&& newSource is VirtualScreenSource vScreenSrc)
				{
					// A virtual screen is created only when none exists yet and the new source
					// asks for one; encoders are refreshed so they see the new screen.
					if (!vScreenSrc.AddVirtualScreen(m_device))
					{
						return false;
					}
					m_screenRecorderFactory.UpdateEncodersForScreens();
				}

				// A minimized window is restored first; a failed restore is only logged and the
				// switch still goes ahead.
				if (newSource is WindowSource windowSrc
					&& NativeMethods.IsIconic(windowSrc.Hwnd)
					&& !NativeMethods.ShowWindow(windowSrc.Hwnd, NativeMethods.SHOW_CMD.RESTORE))
				{
					m_logger.Warn($"{nameof(ScreenShareService)}.{nameof(SwitchSource)}({windowSrc.Title}{(string.IsNullOrEmpty(windowSrc.CaptureName) ? string.Empty : $" ({windowSrc.CaptureName})")}): Could not restore minimized window (admin/system window?)");

				}

				// sends an i-Frame when the new source "starts up"
				int startupDelay = recorder.IsPaused ? 100 : 0;
				if (!recorder.SetSource(newSource, startupDelay))
				{
					return false;
				}

				// Screen polling follows the main stream's Source property, even when stream 2 was
				// the one switched.
				if (Source is ScreenSource or VirtualScreenSource)
				{
					StartPollingScreens();
				}
				else
				{
					StopPollingScreens();
				}

				// Touchback only follows the main stream source
				if (m_touchbackHandler != null)
				{
					// Touchback follows only the main recorder.
					if (recorder.Equals(m_recorder))
					{
						m_touchbackHandler.Source = newSource;
					}
				}

				if (LoggingSettings.Default.LogScreenShareEncoders)
				{
					m_screenRecorderFactory.ListAllEncoders();
				}
			}

			return true;
		}

		public void SetVolume(int value)
		{
			// The int value is passed as a float unchanged, e.g. 80 becomes 80f, for this process
			// only.
			EndPoints.SetApplicationVolume(Environment.ProcessId, (float)value);
		}

		public void TogglePause(bool isForStream2 = false)
		{
			if (isForStream2)
			{
				lock (m_recorder2Lock)
				{
					TogglePause(ref m_recorder2);
				}
			}
			else
			{
				lock (m_recorderLock)
				{
					TogglePause(ref m_recorder);
				}
			}
		}

		private void TogglePause(ref ScreenRecorder recorder)
		{
			if (recorder != null)
			{
				// Resume or Pause is chosen from the current state; a negative return is treated
				// as failure and leaves touchback unchanged.
				int ret = recorder.IsPaused ? recorder.Resume() : recorder.Pause();
				if (ret < 0)
				{
					m_logger.Error($"{nameof(ScreenShareService)}.{nameof(TogglePause)}{(recorder.Equals(m_recorder2) ? "(Stream2)" : string.Empty)}: Failed to pause/resume screen recorder");
					return;
				}

				// Touchback is paused together with the main stream.
				if (m_touchbackHandler != null)
				{
					if (recorder.Equals(m_recorder))
					{
						// Touchback pause mirrors the main recorder's new state.
						m_touchbackHandler.IsPaused = recorder.IsPaused;
					}
				}
			}
		}

		public void DisconnectAndCleanup(bool isForStream2 = false)
		{
			m_pauseAutomaticStartStream2 = false;
			// Evaluated before teardown, because teardown sets the recorders to null and their
			// sources would no longer be visible.
			bool anyVirtualScreenSource = false;
			if (isForStream2)
			{
				// Stream-2 teardown only looks at stream 2's source.
				anyVirtualScreenSource = IsRecorder2Initialized && SourceStream2 is VirtualScreenSource;
				DisconnectAndCleanupStream2();
			}
			else
			{
				// A main teardown also ends stream 2, so a virtual source on either stream
				// triggers the encoder refresh.
				anyVirtualScreenSource = (IsRecorderInitialized && Source is VirtualScreenSource)
					|| (IsRecorder2Initialized && SourceStream2 is VirtualScreenSource);
				DisconnectAndCleanupStream1();
			}
			if (anyVirtualScreenSource)
			{
				m_screenRecorderFactory.UpdateEncodersForScreens();
			}
		}

		private void DisconnectAndCleanupStream1()
		{
			string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(DisconnectAndCleanupStream1)}";
			try
			{
				// The order inside the lock is: stop, detach handlers, remove this stream's
				// virtual screen, clear the field, then stream 2, then all remaining virtual
				// screens.
				lock (m_recorderLock)
				{
					if (IsRecorderInitialized)
					{
						// A failed Stop is only logged; teardown continues.
						if (m_recorder.Stop() < 0)
						{
							m_logger.Error(locFunctionName + ": Failed to stop screen recorder");
						}
						m_recorder.CaptureError -= ScreenRecorder_CaptureError;
						m_recorder.CaptureScreenError -= ScreenRecorder_CaptureScreenError;
						m_recorder.WindowLostError -= ScreenRecorder_WindowLostError;
						m_recorder.ConnectionLost -= ScreenRecorder_ConnectionLost;

						// Remove virtual screen if required
						if (m_recorder.Source is VirtualScreenSource vScreenSrc)
						{
							if (!vScreenSrc.RemoveVirtualScreen())
							{
								m_logger.Error(locFunctionName + ": Failed to remove virtual screen");
							}
							else
							{
								m_logger.Info($"{locFunctionName}: Virtual screen {vScreenSrc.PhysicalScreen} removed");
							}
						}
						m_recorder = null;
					}

					// Stream 2 always ends together with the main stream.
					DisconnectAndCleanupStream2();

					VirtualScreenSource.RemoveAllVirtualScreens();
				}

				// Touchback listeners are stopped outside the recorder lock.
				if (m_touchbackHandler != null)
				{
					m_touchbackHandler.StopListeners();
					m_touchbackHandler = null;
				}

				// Audio restore depends on m_includeAudio, which only the main-stream path of
				// InitScreenRecorder sets.
				if (m_includeAudio)
				{
					// Restore audio output
					if (m_prevAudioOutputDev != null)
					{
						if (AudioController.SetAudioOutputDevice(m_prevAudioOutputDev))
						{
							m_logger.Info(locFunctionName + ": Successfully changed audio output device to '" + m_prevAudioOutputDev.FriendlyName + "'");
						}
					}

					// Unmute local speaker output
					if (m_defaultAudioOutputDevice != null)
					{
						// Unmutes only if the device is still muted and was unmuted before Start.
						if (m_defaultAudioOutputDevice.AudioEndpointVolume.Mute && !m_prevAudioMuteState)
						{
							m_defaultAudioOutputDevice.AudioEndpointVolume.Mute = false;
							m_logger.Info(locFunctionName + ": Local audio playback unmuted");
						}
					}

					m_includeAudio = false;
				}
			}
			catch (Exception e)
			{
				m_logger.Error(e, locFunctionName + ": Error while trying to disconnect screen share");
			}
			finally
			{
				// Runs even after an exception, so the service always ends up uninitialized and
				// not shared in a meeting.
				IsSharedInMeeting = false;
				m_device = null;
			}
		}

		private void DisconnectAndCleanupStream2()
		{
			// Also called while DisconnectAndCleanupStream1 holds m_recorderLock.
			lock (m_recorder2Lock)
			{
				const string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(DisconnectAndCleanupStream2)}";
				try
				{
					// Same steps as the main teardown but leaves m_device, touchback and audio
					// untouched.
					if (IsRecorder2Initialized)
					{
						if (m_recorder2.Stop() < 0)
						{
							m_logger.Error(locFunctionName + ": Failed to stop screen recorder");
						}
						m_recorder2.CaptureError -= ScreenRecorder_CaptureError;
						m_recorder2.CaptureScreenError -= ScreenRecorder_CaptureScreenError;
						m_recorder2.WindowLostError -= ScreenRecorder_WindowLostError;
						m_recorder2.ConnectionLost -= ScreenRecorder_ConnectionLost;

						// Remove virtual screen if required
						if (m_recorder2.Source is VirtualScreenSource vScreenSrc)
						{
							if (!vScreenSrc.RemoveVirtualScreen())
							{
								m_logger.Error(locFunctionName + ": Failed to remove virtual screen");
							}
							else
							{
								m_logger.Info($"{locFunctionName}: Virtual screen {vScreenSrc.PhysicalScreen} removed");
							}
						}
						m_recorder2 = null;
					}
				}
				catch (Exception e)
				{
					m_logger.Error(e, locFunctionName + ": Error while trying to disconnect stream");
				}
			}
		}

		/// <summary>
		/// Poll content shared in Teams meetings.
		/// </summary>
		public void StartPollingTeamsContent(int? dueTimeMs = null)
		{
			// Poll only Melnotro devices.
			if (IsInitialized
				&& m_device.IsMelnotro)
			{
				// m_device is cleared by a main-stream teardown, so calls after that start
				// nothing.
				m_polling?.Start(dueTimeMs);
			}
		}

		public void StopPollingTeamsContent()
		{
			m_polling?.Stop();
		}

		private void UpdateSharedTeamsContentInfo()
		{
			try
			{
				// A poll is skipped while one is already running, while any dialog is open, or
				// without a device.
				if (!m_updatingSharedContentInfo
					&& !DialogServiceExtensions.IsDialogOpen
					&& IsInitialized)
				{
					m_updatingSharedContentInfo = true;

					const string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(UpdateSharedTeamsContentInfo)}";

					bool showSelectSharedContentDialog = false;

					// Prepare the shared content recorder if not yet initialized
					if (!IsRecorder2Initialized
						&& !m_pauseAutomaticStartStream2
						&& InitScreenRecorder(m_device, true, true, StillImages.Default) != ScreenShareResult.OK)
					{
						// Reached when stream 2 still has no recorder, automatic start isn't
						// paused and InitScreenRecorder fails; polling stops, and the finally
						// block still clears the guard.
						DisconnectAndCleanup(true);
						StopPollingTeamsContent();
						return;
					}

					// A true result means the window enumeration ran to completion; false means it
					// stopped on an error or on a border window that yielded no candidate.
					if (GetSharedTeamsContentCandidates(out var sharedContentCandidates))
					{
						// With no shared content visible, the flags are reset and a running stream
						// 2 is stopped.
						if (sharedContentCandidates.Count == 0)
						{
							m_selectSharedContentCanceled = false;
							m_pauseAutomaticStartStream2 = false;
							if (IsRunningStream2)
							{
								DisconnectAndCleanup(true);
							}
						}
						else
						{
							// Stream 2 is handled only while the main stream runs and the first
							// candidate is not the device's own screen title from the resources.
							if (IsRunning && !sharedContentCandidates[0].Title.Equals(Resources.common__titles__melnotro_screen))
							{
								// Exactly one candidate is switched in or started automatically;
								// several need the user's choice.
								if (sharedContentCandidates.Count == 1)
								{
									if (IsRunningStream2)
									{
										// Candidates are compared by CaptureName, so the same
										// window seen again causes no switch.
										if (SourceStream2.CaptureName != sharedContentCandidates[0].CaptureName)
										{
											m_selectSharedContentCanceled = false;
											if (!SwitchSource(sharedContentCandidates[0], true))
											{
												m_logger.Error($"{locFunctionName}: Failed to switch stream 2 source to '{sharedContentCandidates[0].Title}' ({sharedContentCandidates[0].CaptureName})");
												DisconnectAndCleanup(true);
											}
										}
									}
									else
									{
										var startPrecheckResult = ScreenShareResult.NotInitialized;
										// A non-OK reply to GetWindowFree counts as a connection
										// error and blocks the start.
										if ((m_device.Commands.GetWindowFree(m_device, out bool windowFree)) != CommResults.OK)
										{
											//Not Melnotro or connection issue
											startPrecheckResult = ScreenShareResult.ConnectionError;
										}
										else if (windowFree)
										{
											//Screen share can start directly => no dialog window open
											startPrecheckResult = ExecutePrechecks(m_device, true, true);
										}
										else
										{
											//Let user decide whether to close dialog window or cancel shared content request
											m_dialogService.ShowCloseMelnotroWindow(m_device, false, dlgResult =>
											{
												// A cancelled dialog pauses automatic start so the
												// prompt is not repeated on the next poll.
												if (dlgResult.Result == ButtonResult.OK)
												{
													startPrecheckResult = ExecutePrechecks(m_device, true, true);
												}
												else
												{
													//Cancel shared content sharing
													m_pauseAutomaticStartStream2 = true;
													startPrecheckResult = ScreenShareResult.CloseWindowAborted;
												}
											});
										}

										// startPrecheckResult is read after
										// ShowCloseMelnotroWindow returns, so only a result its
										// callback has set by then is used.
										if (startPrecheckResult == ScreenShareResult.OK)
										{
											m_selectSharedContentCanceled = false;
											Start(sharedContentCandidates[0], true);
										}
										else
										{
											m_logger.Error($"{locFunctionName}: Failed to start stream 2 ({startPrecheckResult})");
										}
									}
								}
								else
								{
									// The dialog for several candidates appears only if stream 2
									// isn't running and the user has neither cancelled nor paused
									// it.
									if (!IsRunningStream2 && !m_selectSharedContentCanceled && !m_pauseAutomaticStartStream2)
									{
										m_logger.Info($"{locFunctionName}: Detected multiple shared content candidates ({sharedContentCandidates.Count}) -> Show 'Share Content' dialog for user to select the correct one");
										showSelectSharedContentDialog = true;
									}
								}
							}
						}
					}
					else
					{
						if (IsRunning
							&& !IsRunningStream2
							&& !m_selectSharedContentCanceled
							&& !m_pauseAutomaticStartStream2)
						{
							m_logger.Error(locFunctionName + ": Failed to detected shared content -> Show 'Share Content' dialog with all sources for user to select manually");
							// While the room display is visible, the fallback dialog is held back.
							if (!m_isRoomDisplayVisible)
							{
								showSelectSharedContentDialog = true;
							}
						}
					}

					if (showSelectSharedContentDialog)
					{
						// Only candidates are offered when some were found; an empty list means
						// all sources are offered.
						bool showOnlyCandidates = sharedContentCandidates.Count > 0;
						m_dialogService.ShowSelectSharedContent(m_device, showOnlyCandidates, dlgResult =>
						{
							// Any non-OK close marks the selection cancelled; a CommResult
							// parameter other than OK is also logged.
							if (dlgResult.Result != ButtonResult.OK)
							{
								m_selectSharedContentCanceled = true;

								if (dlgResult.Parameters != null && dlgResult.Parameters.Count > 0)
								{
									var commResult = dlgResult.Parameters.GetValue<CommResults>("CommResult");
									if (commResult != CommResults.OK)
									{
										m_logger.Error($"{locFunctionName}: Failed to share shared content ({(showOnlyCandidates ? $"{sharedContentCandidates.Count} sources" : "All sources")}, Error: {Communicator.GetError(commResult)})");
									}
								}
							}
						});
					}
				}
			}
			finally
			{
				// Clears the guard on every exit path, including the early returns.
				m_updatingSharedContentInfo = false;
			}
		}

		public bool GetSharedTeamsContentCandidates(out List<ICaptureSource> sharedContentCandidates)
		{
			const string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(GetSharedTeamsContentCandidates)}";

			// Filled during enumeration and handed out even when the method returns false.
			List<ICaptureSource> detectedCandidates = new List<ICaptureSource>();
			var teamsProcesses = GetTeamsProcesses();

			// Detect "Screen-Borders" on every monitor.
			bool enumCompleted = NativeMethods.EnumWindows(new NativeMethods.EnumWindowsProc(delegate (IntPtr hwnd, IntPtr param)
			{
				try
				{
					WindowSource windowSrc = new WindowSource(hwnd);
					// Only windows of the border class are examined; every other window falls
					// through to the return true at the end.
					if (windowSrc.ClassName.Equals(MS_TEAMS_SCREEN_BORDER_WINDOW_CLASS))
					{
						bool goOn = true;
						IntPtr exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.WINDOWLONGPTR_FLAGS.EXSTYLE);
						// A zero return is treated as failure, so a window whose extended style is
						// really 0 also stops the enumeration.
						if (exStyle == IntPtr.Zero)
						{
							m_logger.Error($"{locFunctionName}: Failed to get border window ({hwnd}) extended style");
							return false;
						}
						// A topmost border marks a whole monitor; a non-topmost border marks a
						// single window.
						if (((ulong)exStyle.ToInt64() & WS_EX_TOPMOST) != 0)
						{
							// WS_EX_TOPMOST => Screen share via screen

							// Visual highlight rectangle (size of monitor) => find the matching screen
							IntPtr hMonitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
							// The monitor is taken from the border window, nearest monitor if none
							// overlaps.
							if (hMonitor == IntPtr.Zero)
							{
								m_logger.Error($"{locFunctionName}: Failed to get monitor for border window ({hwnd})");
								return false;
							}
							NativeMethods.MONITORINFO monitorInfo = new NativeMethods.MONITORINFO() { cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO)) };
							if (!NativeMethods.GetMonitorInfo(hMonitor, ref monitorInfo))
							{
								m_logger.Error($"{locFunctionName}: Failed to get monitor info ({hMonitor})");
								return false;
							}
							// Uses the full monitor rectangle, which is compared with each
							// Screen's Bounds.
							System.Drawing.Rectangle borderScreenRect = new System.Drawing.Rectangle(
								x: monitorInfo.rcMonitor.Left,
								y: monitorInfo.rcMonitor.Top,
								width: monitorInfo.rcMonitor.Right - monitorInfo.rcMonitor.Left,
								height: monitorInfo.rcMonitor.Bottom - monitorInfo.rcMonitor.Top);

							// Find screen (GDI/Screen) matching this border window
							var monitors = GetAllScreens();
							// The index i+1 gives the same ScreenNumber GetSources would assign,
							// since both use GetAllScreens order.
							for (int i = 0; i < monitors.Count; ++i)
							{
								if (monitors[i].Bounds.Equals(borderScreenRect))
								{
									detectedCandidates.Add(new ScreenSource(monitors[i], i + 1));
									break;
								}
							}
						}
						else
						{
							// not (WS_EX_TOPMOST)!

							// (1) visual highlight rectangle (window) | (2) Failure => Search following window(Shared content) | (3) Admin-ScreenShare

							// --- Detect background highlight-ScreenShare (fallback!) and other admin windows at exactly the same position ---

							NativeMethods.RECT windowRect;
							// A failed GetWindowRect stops the whole enumeration.
							if (!NativeMethods.GetWindowRect(hwnd, out windowRect))
							{
								m_logger.Error($"{locFunctionName}: Failed to get border window ({hwnd}) rectangle");
								return false;
							}

							// Ignore tiny border windows while shared content isn't running.
							if (!IsRunningStream2 && windowRect.Width < 5 && windowRect.Height < 5)
							{
								return true;
							}

							// (2) Find following window behind current borderWindow (or behind any following other highlight-borders, but not both!)
							IntPtr windowBelowBorder = NativeMethods.GetWindow(hwnd, NativeMethods.GW_HWNDNEXT);
							// GW_HWNDNEXT is the window directly below the border in Z order;
							// own-process windows are allowed here.
							if (CheckIfWindowIsValidSource(windowBelowBorder, teamsProcesses, false))
							{
								// Check that window below BorderWindow is visually the same position
								if (!NativeMethods.GetWindowRect(windowBelowBorder, out var windowBelowRect))
								{
									m_logger.Error($"{locFunctionName}: Failed to get next window ({windowBelowBorder}) rectangle");
									return false;
								}

								// The window below must share the border's top-left within the
								// tolerance, or match the left-edge case of HasApproxSamePosition.
								if (HasApproxSamePosition(windowRect, windowBelowRect))
								{
									WindowSource borderSourceWindow = new WindowSource(windowBelowBorder);
									if (borderSourceWindow.Initialized)
									{
										detectedCandidates.Add(borderSourceWindow);
										return true; // Candidate found (success)! => Also no need to check for admin windows!
									}
								}
							}

							// (3) Detect admin windows (fallback when borderWindow doesn't exist if requester is also admin!)
							goOn = NativeMethods.EnumWindows(new NativeMethods.EnumWindowsProc(delegate (IntPtr adminHwnd, IntPtr param1)
							{
								// Canidate must be admin window!
								try
								{
									// The inner walk visits every top-level window and keeps
									// looking after each match, so several admin windows can be
									// collected; goOn is false only if it stopped on an error.
									if (CheckIfWindowIsValidSource(adminHwnd, teamsProcesses))
									{
										// (2) Below (Search with topmost window order) is not supported => No help when admin highlight border is used (hiding any admin window below borderWindow).

										// Check that sharable window is as large as next admin window (ShareContent highlight)
										if (!NativeMethods.GetWindowRect(adminHwnd, out var adminRect))
										{
											m_logger.Error($"{locFunctionName}(Admin): Failed to get window ({adminHwnd}) rectangle");
											return false;
										}
										// Only windows positioned like the border are checked for
										// admin membership.
										if (HasApproxSamePosition(windowRect, adminRect))
										{
											// Check that window is an admin window
											if (NativeMethods.GetWindowThreadProcessId(adminHwnd, out int windowPid) == 0)
											{
												m_logger.Error($"{locFunctionName}(Admin): Failed to get process ID for window ({adminHwnd})");
												return false;
											}
											// Any failure inside IsAdminGroupMember also counts as
											// admin, so such windows still become candidates.
											if (IsAdminGroupMember(windowPid))
											{
												// Admin window found!
												WindowSource adminSourceWindow = new WindowSource(adminHwnd);
												if (adminSourceWindow.Initialized)
												{
													// Add valid admin windows
													if (!adminSourceWindow.ClassName.Equals(MS_TEAMS_SCREEN_BORDER_WINDOW_CLASS))
													{
														// Border windows themselves are excluded from the
														// admin candidates.
														detectedCandidates.Add(adminSourceWindow);
														return true; // Candidate found (success)! => continue looking for another candidate!
													}
												}
											}
										}
									}
									return true; // Continue enumerating!
								}
								catch (Exception ex)
								{
									m_logger.Error(ex, $"{locFunctionName}: Failed to lookup shared content candidates (admin windows)");
									return false;
								}
							}), IntPtr.Zero);
						}

						// After a border window, enumeration stops unless the inner walk succeeded
						// and the list has at least one entry; the count includes candidates from
						// earlier border windows.
						if (!goOn || detectedCandidates.Count == 0)
						{
							return false;
						}
					}

					// Reached for non-border windows and for border windows that produced
					// candidates, continuing the enumeration.
					return true;
				}
				catch (Exception ex)
				{
					m_logger.Error(ex, $"{locFunctionName}: Failed to lookup shared content candidates (normal windows)");
					return false;
				}
			}), IntPtr.Zero);

			// The out list always holds whatever was found before the enumeration ended.
			sharedContentCandidates = detectedCandidates;
			return enumCompleted;
		}

		private static bool HasApproxSamePosition(NativeMethods.RECT shareBorderRect, NativeMethods.RECT sharedWindowRect, bool acceptWindowOutsideDisplay = true)
		{
			// Only left and top are compared, never size; e.g. border Left 100 and window Left 110
			// differ by 10 < 15 and match.
			bool hasApproxSameLeft = (Math.Abs(shareBorderRect.Left - sharedWindowRect.Left) < WINDOW_POSITION_TOLERANCE);
			bool hasApproxSameTop = (Math.Abs(shareBorderRect.Top - sharedWindowRect.Top) < WINDOW_POSITION_TOLERANCE);

			bool hasApproxSamePos = hasApproxSameLeft && hasApproxSameTop;
			// When the corners don't match, a window pushed past the leftmost display edge can
			// still match.
			if (!hasApproxSamePos && acceptWindowOutsideDisplay)
			{
				// -- Used for sharing Lenovo Partner-App at very left display (WinLoc/Monitor/Primary display => NativeMethodsUtil.GetAllScreens()[0]
				// (Has on and -701 pixel in WinLoc/Monitor/Primary display)

				int leftMostDisplayLeftValue = 0;
				var monitors = GetAllScreens();

				// With no monitors the leftmost edge stays 0.
				if (monitors.Count > 0)
				{
					leftMostDisplayLeftValue = monitors.Min(screen => screen.Bounds.Left);
				}

				// Example: leftmost Left 0, border Left 0, window Left -300 width 800: -300 < 0
				// and -300 > -800, so it matches if the tops are within tolerance.
				hasApproxSamePos =
					shareBorderRect.Left == leftMostDisplayLeftValue //borderWindow can't be moved outside left display
					&& sharedWindowRect.Left < leftMostDisplayLeftValue // sharedWindow can be moved ouside of display border
					&& sharedWindowRect.Left > leftMostDisplayLeftValue - sharedWindowRect.Width //but part of it is still visible
					&& hasApproxSameTop;
			}

			// With acceptWindowOutsideDisplay false, only the corner test counts.
			return hasApproxSamePos;
		}

		/// <summary>
		/// Checks whether the process's token is in the built-in Administrators group. Every
		/// failure, exception included, returns true, and each failure path closes the handles
		/// opened so far.
		/// </summary>
		private static bool IsAdminGroupMember(int processId)
		{
			string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(IsAdminGroupMember)}({processId}, 0x{processId:X04})";

			try
			{
				// Open window process as read-only
				IntPtr hWindowProcess = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, processId);
				// If the limited-information access fails, full query access is tried before
				// giving up.
				if (hWindowProcess == IntPtr.Zero)
				{
					hWindowProcess = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryInformation, false, processId);
				}
				if (hWindowProcess == IntPtr.Zero)
				{
					m_logger.Debug(locFunctionName + ": Failed to open process (" + ExceptionHelper.FormatWin32Error() + ")");
					return true; // Fail save -> Let the user decide if he wants to share the window
				}

				// Get window process token
				if (!NativeMethods.OpenProcessToken(hWindowProcess, NativeMethods.TOKEN_DUPLICATE, out IntPtr hWindowToken))
				{
					// Only TOKEN_DUPLICATE access is requested, since the token is used only to
					// create a duplicate.
					m_logger.Debug(locFunctionName + ": Failed to open process token (" + ExceptionHelper.FormatWin32Error() + ")");
					NativeMethods.CloseHandle(hWindowProcess);
					return true; // Fail save -> Let the user decide if he wants to share the window
				}
				NativeMethods.CloseHandle(hWindowProcess);

				// Get duplicated window process token (necessary to query hWindowToken!)
				if (!NativeMethods.DuplicateTokenEx(hWindowToken, NativeMethods.TOKEN_QUERY, IntPtr.Zero /*sa*/, NativeMethods.SecurityImpersonationLevel.SecurityImpersonation, NativeMethods.TokenType.TokenImpersonation, out IntPtr hDuplicateToken))
				{
					// CheckTokenMembership needs an impersonation token, hence the duplicate of
					// type TokenImpersonation with TOKEN_QUERY.
					m_logger.Debug(locFunctionName + ": Failed to duplicate process token (" + ExceptionHelper.FormatWin32Error() + ")");
					NativeMethods.CloseHandle(hWindowToken);
					return true; // Fail save -> Let the user decide if he wants to share the window
				}
				NativeMethods.CloseHandle(hWindowToken);

				// reserve memory to get local admin SID
				uint bytesNeeded = 68;
				IntPtr pAdminGroupSid = Marshal.AllocCoTaskMem(Convert.ToInt32(bytesNeeded));
				if (pAdminGroupSid == IntPtr.Zero)
				{
					m_logger.Debug(locFunctionName + ": Failed to allocate memory for SID");
					NativeMethods.CloseHandle(hDuplicateToken);
					return true; // Fail save -> Let the user decide if he wants to share the window
				}

				// Get Admin SID of current machine (not hard-coded - "SID Paradox")
				if (!NativeMethods.CreateWellKnownSid(NativeMethods.WellKnownSidType.WinBuiltinAdministratorsSid, IntPtr.Zero, pAdminGroupSid, ref bytesNeeded))
				{
					// Building the SID at runtime avoids a fixed byte pattern for the
					// Administrators group.
					m_logger.Debug(locFunctionName + ": Failed to create well known SID for built in admin (" + ExceptionHelper.FormatWin32Error() + ")");
					Marshal.FreeCoTaskMem(pAdminGroupSid);
					NativeMethods.CloseHandle(hDuplicateToken);
					return true; // Fail save -> Let the user decide if he wants to share the window
				}

				// Check that the duplicated window token is a member of the admin group
				if (!NativeMethods.CheckTokenMembership(hDuplicateToken, pAdminGroupSid, out bool isMember))
				{
					m_logger.Debug(locFunctionName + ": Failed to check token membership (" + ExceptionHelper.FormatWin32Error() + ")");
					Marshal.FreeCoTaskMem(pAdminGroupSid);
					NativeMethods.CloseHandle(hDuplicateToken);
					return true; // Fail save -> Let the user decide if he wants to share the window
				}
				Marshal.FreeCoTaskMem(pAdminGroupSid);

				// Close the temporary token object
				NativeMethods.CloseHandle(hDuplicateToken);

				// Only this path can return false: the membership check succeeded and the token is
				// not a member.
				return isMember;
			}
			catch (Exception e)
			{
				m_logger.Error(e, locFunctionName + ": Failed to detect admin rights for process -> Assume it has admin rights as fallback");
				return true; // Fail save -> Let the user decide if he wants to share the window
			}
		}

		/// <summary>
		/// Returns every process with that name; callers only compare their IDs with window owner
		/// process IDs.
		/// </summary>
		private static List<Process> GetTeamsProcesses()
		{
			// Get all running "ms-teams" processes. This will detect "User" and "Admin"-Teams instances
			return Process.GetProcessesByName(MS_TEAMS_PROCESS_NAME).ToList();
		}
		#endregion


		private void UpdateScreens()
		{
			// Shares the lock with StopPollingScreens; the nested StopPollingScreens call below is
			// allowed because Monitor locks are re-entrant.
			lock (m_pollingScreensLock)
			{
				// Only poll if using an virtual screen
				if (Source != null && m_previousVirtualScreenData != null)
				{
					// Acts only while the main stream has a source and a virtual-screen snapshot
					// exists.
					string locFunctionName = $"{nameof(ScreenShareService)}.{nameof(UpdateScreens)}";
					var virtualScreen = VirtualScreenSource.GetVirtualScreen();
					if (virtualScreen == null)
					{
						m_logger.Info(locFunctionName + ": Virtual screen no longer found, stop polling");
						StopPollingScreens();
						return;
					}

					// Triggers when the virtual screen switches between duplicated and extended
					// mode and the main source captures that screen, i.e. its CaptureName contains
					// the old device name.
					if (m_previousVirtualScreenData.IsDuplicated != virtualScreen.IsDuplicated
						&& Source.CaptureName.Contains(m_previousVirtualScreenData.DeviceName))
					{
						m_logger.Info(locFunctionName + ": Display layout change for virtual screen detected (" +
							(m_previousVirtualScreenData.IsDuplicated ? "duplicate -> extend" : "extend -> duplicate") +
							") -> Switch to updated virtual screen source");
						// A fresh virtual source is switched into the main stream (the default
						// isForStream2 is false).
						SwitchSource(new VirtualScreenSource(VirtualScreenState.Installed_MonitorActive) { PhysicalScreen = virtualScreen });
					}

					// The snapshot is refreshed on every tick, so each layout change triggers at
					// most one switch.
					m_previousVirtualScreenData = virtualScreen;
				}
			}
		}

		public void StartPollingScreens(int? dueTimeMs = null)
		{
			// Starts only with a device set and a poller not yet running, so repeated calls from
			// SwitchSource don't restart it.
			if (IsInitialized && !m_pollingScreens.IsEnabled)
			{
				// The snapshot is taken before the first tick; with no virtual screen it stays
				// null and UpdateScreens does nothing.
				m_previousVirtualScreenData = VirtualScreenSource.GetVirtualScreen();
				m_pollingScreens.Start(dueTimeMs);
				m_logger.Info($"{nameof(ScreenShareService)}.{nameof(StartPollingScreens)}: Started");
			}
		}

		public void StopPollingScreens()
		{
			// Clearing the snapshot under the lock keeps a running tick from seeing half-stopped
			// state.
			lock (m_pollingScreensLock)
			{
				m_pollingScreens.Stop();
				m_previousVirtualScreenData = null;
				m_logger.Info($"{nameof(ScreenShareService)}.{nameof(StopPollingScreens)}: Stopped");
			}
		}

		private void	OnCameraBackEvent	(CameraBackResult cameraBackEventArg)
		{
			// Only the two room-display results change the flag; all other values are ignored.
			switch (cameraBackEventArg)
			{
				case CameraBackResult.RoomDisplayOpened:
					m_isRoomDisplayVisible = true;
					break;

				case CameraBackResult.RoomDisplayClosed:
					m_isRoomDisplayVisible = false;
					break;
			}
		}
	}
}
