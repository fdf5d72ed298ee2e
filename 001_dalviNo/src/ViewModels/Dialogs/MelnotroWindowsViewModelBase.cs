/*
 * Base view model for dialogs that list a device's windows with preview images. On open, it reads
 * the device and display flags. When "ShowMelnotroWindows" is true, it creates a Polling object
 * that repeatedly calls UpdatePreviewWindows. Each update fetches window info and previews, then
 * builds a new list with the meeting window first. On the UI thread it then merges that list into
 * Windows by Id. Every close stops polling first. Derived classes react through three virtual
 * hooks, which do nothing by default.
 */
using System.Windows;
using System.Windows.Input;
using dalviNo.Models.RallaRen.WindowTypes;
using dalviNo.Models.Communication;
using dalviNo.Extensions;
using dalviNo.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Prism.Commands;
using Prism.Services.Dialogs;
using dalviNo.Interfaces;
using System.Linq;
using System;
using System.Drawing;

namespace dalviNo.ViewModels.Dialogs;

/// <summary>
/// Base class for view models that display Melnotro windows.
/// </summary>
public abstract class MelnotroWindowsViewModelBase(
    IScreenShareService screenShareService
    ) : DialogViewModelBase
{
    #region private fields
    /// <summary>
    /// These three sizes feed MaxCountOfItemsPerListBoxRow.
    /// </summary>
    protected static readonly int ListBoxItem_Width_inc_Margin = 282;
    private static readonly int Dialog_Padding = 24;
    private static readonly int ScrollBar_Width = 13;
    private readonly IScreenShareService m_screenShareService = screenShareService;
    #endregion

    #region properties

    /// <summary>
    /// Bound to the view. UpdatePreviewWindows only changes it on the UI thread, so existing items
    /// are kept and updated rather than the list being replaced.
    /// </summary>
    private BindingList<dalviNo.Models.Meetings.ShareableWindow> m_windows = [];

    public BindingList<dalviNo.Models.Meetings.ShareableWindow> Windows
    {
        get => m_windows;
        set => SetProperty(ref m_windows, value);
    }

    public bool IsSelected
    {
        get => m_isSelected;
        set => SetProperty(ref m_isSelected, value);
    }

    public ICommand BackCommand { get => new DelegateCommand<CommResults?>(Back); }


    private ushort? m_windowImageHeight;
    private ushort? m_windowImageWidth;

    private Polling? m_polling;
    private bool m_showDesktopWindow;
    private bool m_isSelected;

    public int MaxCountOfItemsPerListBoxRow
    {
        get
        {
            // Example: a main window 1000 wide gives (1000 - 48 - 13) / 282 = 3.33, which
            // truncates to 3 items per row.
            return (int)Math.Truncate((Width - (2 * Dialog_Padding) - ScrollBar_Width) / ListBoxItem_Width_inc_Margin);
        }
    }

    public Device? Device { get; private set; }
    /// <summary>
    /// Set by derived classes. Combined with the WebRTC share test, it decides which new items
    /// start out selected.
    /// </summary>
    protected bool ShouldSelectWindow { get; set; }

    #endregion

    #region Dialog methods

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        if (parameters != null && parameters.Count > 0)
        {
            Device = parameters.GetValue<Device>("Device");
            // Defaults to true when the key is absent, so only an explicit false hides the meeting
            // window entry.
            m_showDesktopWindow = !parameters.ContainsKey("ShowDesktopWindow") || parameters.GetValue<bool>("ShowDesktopWindow");

            if (parameters.GetValue<bool>("ShowMelnotroWindows"))
            {
                // Polling receives the start and stop methods, the device, a command that closes
                // the dialog with the given result, and UpdatePreviewWindows as the work to
                // repeat.
                m_polling = new("MelnotroWindowsViewModelBase", StartPolling, StopPolling, Device, new DelegateCommand<object>(commResult => Back((CommResults)commResult)), UpdatePreviewWindows, new(0, 0, 0, 0, 50), 0);
                StartPolling();
            }
        }
    }

    /// <summary>
    /// Polling stops before the close is queued, so the update loop does not keep running against a
    /// closing dialog.
    /// </summary>
    protected override void RaiseRequestClose(IDialogResult dialogResult)
    {
        StopPolling();
        base.RaiseRequestClose(dialogResult);
    }

    #endregion

    protected void Back(CommResults? commResult = null)
    {
        RaiseRequestClose(CreateRallaRenDialogResult(commResult));
    }

    private void StartPolling()
    {
        m_polling?.Start();
    }

    protected void StopPolling()
    {
        m_polling?.Stop();
    }

    private void UpdatePreviewWindows()
    {
        // Skips the fetch while polling is disabled or no device was passed in.
        if (!m_polling.IsEnabled || Device == null)
            return;

        // Requests previews at the size computed on the previous update. Both values are null on
        // the first call.
        var result = Helper.MelnotroWindowsHelper.GetWindowsInfo(Device, m_windowImageWidth, m_windowImageHeight, out var melnotroWindowsInfo);

        if (melnotroWindowsInfo == null)
        {
            // With no info, NoError and Err_Busy keep the dialog open until the next poll. Any
            // other result closes the dialog with Abort through Back.
            switch (result)
            {
                case CommResults.NoError:
                case CommResults.Err_Busy:
                    return;

                default:
                    Back(result);
                    return;
            }
        }

        // These hooks run on every poll, so they can fire repeatedly while the condition holds.
        if (!melnotroWindowsInfo.Windows.Windows.Any(x => Helper.MelnotroWindowsHelper.IsMeetingWindow(x.WindowType)))
        {
            HandleMissingMeetingWindow();
        }

        if (melnotroWindowsInfo.Windows.Windows.Any(x => x.WindowType == WindowType.None))
        {
            HandleWindowAvailable();
        }

        var newShareableWindows = new ObservableCollection<dalviNo.Models.Meetings.ShareableWindow>();

        // The list is built only when some window has a type other than None. Otherwise it stays
        // empty and the merge below removes every current entry.
        if (melnotroWindowsInfo.Windows.Windows.Any(x => x.WindowType != WindowType.None))
        {
            var meetingWindowIndex = -1;
            var isWindowFullscreen = melnotroWindowsInfo.Windows.Windows.Any(x => x.IsFullscreen);

            // Pass 0 finds a meeting window and adds it when m_showDesktopWindow is set, stopping
            // at that window. Pass 1 adds every other window that has a preview. Example: for [A,
            // B meeting, C], pass 0 adds B and pass 1 adds A and C, giving B, A, C. With the flag
            // off, pass 0 adds nothing, and meetingWindowIndex ends at the last meeting window,
            // which pass 1 skips.
            for (var i = 0; i < 2; i++)
            {
                // Bounded by both counts, so windows without a matching preview entry are ignored.
                // Null previews are skipped.
                for (var j = 0; j < melnotroWindowsInfo.Windows.Windows.Count
                    && j < melnotroWindowsInfo.PreviewImages.Count; j++)
                {
                    if (melnotroWindowsInfo.PreviewImages[j] == null)
                        continue;

                    var addWindow = false;
                    var isWindowSharingActive = false;
                    var isSharedOverWebRTC = melnotroWindowsInfo.Windows.Windows[j].IsSharedOverWebRTC;

                    if (i == 0)
                    {
                        if (Helper.MelnotroWindowsHelper.IsMeetingWindow(melnotroWindowsInfo.Windows.Windows[j].WindowType))
                        {
                            // Sharing state comes from Zoom or Teams info when available. Any
                            // other meeting window counts as sharing.
                            if (melnotroWindowsInfo.Windows.Windows[j].WindowType == WindowType.ZoomWebconference
                                && melnotroWindowsInfo.Windows.Windows[j].WindowTypeInfo is ZoomWebconferenceWindowTypeInfo info)
                            {
                                isWindowSharingActive = info.IsScreenshareActive;
                            }
                            else if (melnotroWindowsInfo.Windows.Windows[j].WindowType == WindowType.Office365Teams
                                && melnotroWindowsInfo.Windows.Windows[j].WindowTypeInfo is BrowserWindowTypeInfo browserInfo && browserInfo.AdditionalTeamsInfo != null)
                            {
                                isWindowSharingActive = browserInfo.AdditionalTeamsInfo.IsScreenshareActive;
                            }
                            else
                            {
                                isWindowSharingActive = true;
                            }

                            // This local drives IsSelected. It is true only when no window is
                            // already shared over WebRTC and sharing is active. The item's
                            // IsSharedOverWebRTC still gets the device's own flag.
                            isSharedOverWebRTC = !melnotroWindowsInfo.Windows.Windows.Any(x => x.IsSharedOverWebRTC) && isWindowSharingActive;

                            if (m_showDesktopWindow)
                            {
                                addWindow = true;
                            }

                            meetingWindowIndex = j;
                        }
                    }
                    else
                    {
                        if (j == meetingWindowIndex)
                        {
                            continue;
                        }

                        addWindow = true;
                    }

                    if (addWindow)
                    {
                        // The type icon shows when some window is fullscreen and this one is not.
                        // The meeting window never shows it.
                        var showWindowTypeIcon = isWindowFullscreen && !melnotroWindowsInfo.Windows.Windows[j].IsFullscreen;

                        var window = new dalviNo.Models.Meetings.ShareableWindow
                        {
                            Id = melnotroWindowsInfo.Windows.Windows[j].Id,
                            WindowType = melnotroWindowsInfo.Windows.Windows[j].WindowType,
                            WindowHeight = melnotroWindowsInfo.Windows.Windows[j].Height,
                            WindowWidth = melnotroWindowsInfo.Windows.Windows[j].Width,
                            Image = melnotroWindowsInfo.PreviewImages[j].ToImageSource(),
                            IsSharedOverWebRTC = melnotroWindowsInfo.Windows.Windows[j].IsSharedOverWebRTC,
                            IsSelected = (ShouldSelectWindow & isSharedOverWebRTC),
                            IsVisible = true,
                            IsWindowTypeIconActive = (showWindowTypeIcon) && (!(j == meetingWindowIndex)),
                            IsWindowSharingActive = isWindowSharingActive,
                            Title = Helper.MelnotroWindowsHelper.GetWindowTitle(melnotroWindowsInfo.Windows.Windows[j])
                        };
                        newShareableWindows.Add(window);
                    }

                    if (i == 0 & addWindow)
                    {
                        break;
                    }
                }
            }
        }

        // Invoke blocks until the UI thread has applied the merge. Entries whose Id is gone are
        // removed, matching entries are updated in place, and entries with new Ids are appended.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            foreach (var window in Windows.Where(currentWnd => !newShareableWindows.Any(newWnd => newWnd.Id == currentWnd.Id)).ToArray())
            {
                Windows.Remove(window);
            }

            foreach (var window in Windows)
            {
                var newWnd = newShareableWindows.Where(wnd => wnd.Id == window.Id).FirstOrDefault();
                if (newWnd != null)
                {
                    window.Update(newWnd);
                }
            }

            if (this is CloseMelnotroWindowViewModel)
            {
                // For CloseMelnotroWindowViewModel, the window titled with the screen share
                // service's display name is dropped from the new set, so it is not appended.
                var ownScreenShareWindow = newShareableWindows.Where(currentWnd => currentWnd.Title.Equals(m_screenShareService.DisplayName)).FirstOrDefault();
                if (ownScreenShareWindow != null)
                {
                    newShareableWindows.Remove(ownScreenShareWindow);
                }
            }

            var wndsToAdd = newShareableWindows.Where(newWnd => !Windows.Where(currentWnd => currentWnd.Id == newWnd.Id).Any());

            if (wndsToAdd.Any())
            {
                Windows.AddRange(wndsToAdd);
            }
            // Reflects whether any listed window is selected after the merge.
            IsSelected = Windows.Any(x => x.IsSelected);

            HandleWindowsListUpdate();
        });

        // Halves the size derived from the device's reference dimensions. Example: a computed 640
        // by 360 requests 320 by 180 previews on the next poll.
        var windowImageSize = Helper.MelnotroWindowsHelper.CalculateWindowImageSize(melnotroWindowsInfo.Windows.ReferenceWidth, melnotroWindowsInfo.Windows.ReferenceHeight);
        m_windowImageWidth = (ushort)(windowImageSize.X / 2);
        m_windowImageHeight = (ushort)(windowImageSize.Y / 2);
    }

    protected virtual void HandleMissingMeetingWindow() { }

    protected virtual void HandleWindowAvailable() { }

    protected virtual void HandleWindowsListUpdate() { }
}
