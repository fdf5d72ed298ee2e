using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

using Prism.Commands;
using Prism.Services.Dialogs;

using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using dalviNo.Models.RallaRen;

using NLog;

namespace dalviNo.ViewModels.Dialogs;

public class CloseMelnotroWindowViewModel : MelnotroWindowsViewModelBase
{
    /// <summary>
    /// Caps the wait for a free window after closing one at about ten polls of 50 ms, roughly half
    /// a second plus the request time.
    /// </summary>
    private const int MAX_NB_OF_REQUEST_FREE_WINDOW = 10;
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    #region Fields

    private ShareableWindow m_selectedWindow;
    private int m_listBoxWidth;

    #endregion

    #region Properties

    public ShareableWindow SelectedWindow
    {
        get => m_selectedWindow;
        set => SetProperty(ref m_selectedWindow, value);
    }

    public int ListBoxWidth
    {
        get => m_listBoxWidth;
        set => SetProperty(ref m_listBoxWidth, value);
    }

    #endregion

    #region Constructor

    [Obsolete("Use only for DesignInstance", true)]
    public CloseMelnotroWindowViewModel() : base(null)
    {
        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
        {
        }
    }

    public CloseMelnotroWindowViewModel(IScreenShareService screenShareService) : base (screenShareService)
    {
    }

    #endregion

    #region Dialog Implementation

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        // Update EnterCommand for a dialog handling specificities
        EnterCommand = new DelegateCommand(() =>
        {
            if (SelectedWindow != null)
            {
                string functionName = "CloseMelnotroWindowViewModel.EnterCommand";

                CommResults commResult = Device.Commands.SendWindowControlAction(Device, SelectedWindow.Id, WindowControlAction.Close);
                // A failed close request is only logged; polling still goes ahead and its result
                // decides what gets passed back.
                if (commResult != CommResults.NoError)
                {
                    m_logger.Error($"{functionName}: Failed to close window (Error: {Communicator.GetError(commResult)})");
                }

                bool windowFree = false;
                int freeWindowCheckCount = 0;
                // The do-while always makes at least one request, even when the window is already
                // free.
                do
                {
                    // wait a little for the windows to close, then ask a new update from the device
                    Thread.Sleep(50);
                    commResult = Device.Commands.GetWindowFree(Device, out windowFree);
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error($"{functionName}: Failed to check for free window (Error: {Communicator.GetError(commResult)})");
                        // A failed request ends polling early, so "freeWindowCheckCount" then counts only the
                        // successful checks.
                        break;
                    }
                    freeWindowCheckCount++;
                } while (!windowFree && freeWindowCheckCount < MAX_NB_OF_REQUEST_FREE_WINDOW); // stay in while loop, until there is a free number or the maximum number of request is reached

                m_logger.Info($"{functionName}: Number of free window checks: {freeWindowCheckCount}");

                if (commResult == CommResults.NoError)
                {
                    // After ten polls, "freeWindowCheckCount" has reached the cap whether or not the last reply
                    // reported a free window, so this error can also be logged when the tenth
                    // check succeeded.
                    if (freeWindowCheckCount >= MAX_NB_OF_REQUEST_FREE_WINDOW)
                    {
                        m_logger.Error($"{functionName}: No free window found");
                    }
                }
                else
                {
                    m_logger.Error($"{functionName}: Failed to check for free window (Error: {Communicator.GetError(commResult)})");
                }

                // The dialog closes with the last request's result even when no free window was
                // reported.
                Back(commResult);
            }
        });
    }

    protected override void HandleWindowAvailable()
    {
        // We allow interaction as soon as we get execluded from device.busy
        Back(CommResults.NoError);
    }

    protected override void HandleWindowsListUpdate()
    {
        // The width grows with the item count until one full row is reached, then stays fixed; for
        // example, with 4 items and room for 3 per row, it is 3 times the item width including
        // margin.
        int listBoxWidth = Math.Min(MaxCountOfItemsPerListBoxRow, Windows.Count) * ListBoxItem_Width_inc_Margin;
        if (ListBoxWidth != listBoxWidth)
        {
            ListBoxWidth = listBoxWidth;
        }
    }

    #endregion
}
