/*
 * Wraps Prism's IDialogService with one method per dialog that packs named parameters and usually
 * hands them to ShowDialogOrToast. That helper shows the dialog modally on the UI dispatcher and
 * raises the static DialogOpened and DialogClosed events around it. It also keeps a shared
 * open-dialog count, which IsDialogOpen exposes and the window-state helper reads. While that
 * count is above zero, a further message box becomes a one-minute warning toast. ShowSettings
 * keeps its own flag instead, and the event-based waiting dialog is shown non-modally outside all
 * of this.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NLog;
using Notifications.Wpf.Core;
using Prism.Common;
using Prism.Ioc;
using Prism.Services.Dialogs;
using dalviNo.Common;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Controls;
using dalviNo.Models.Meetings;
using dalviNo.Properties;
using dalviNo.Views.Dialogs;
using Colors = dalviNo.Common.Colors;

namespace dalviNo.Extensions
{
    public static class DialogServiceExtensions
    {
        #region Properties

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private static NotificationManager m_notificationManager;
        /// <summary>
        /// Uses the application's dispatcher, or the calling thread's when Application.Current is
        /// null. Invoke on it runs synchronously, so a modal dialog shown through it blocks the
        /// caller until it closes.
        /// </summary>
        private static Dispatcher Dispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Counts modal dialogs currently inside ShowDialogOrToast. It rises before ShowDialog and
        /// falls in a finally, so it returns to its prior value even if the dialog throws. It can
        /// exceed 1 when an open dialog opens another dialog that is not a message box.
        /// </summary>
        private static int m_openDialogCount;
        public static bool IsDialogOpen => m_openDialogCount > 0;

        /// <summary>
        /// True only while ShowSettings is inside its modal call; it is separate from the
        /// open-dialog count.
        /// </summary>
        private static bool m_settingsDialogOpen;
        public static bool IsSettingsDialogOpen => m_settingsDialogOpen;

        /// <summary>
        /// Raised with a null sender and a DialogEventArgs naming the view, on the caller's thread
        /// and outside the dispatcher call. Neither event fires for a message box turned into a
        /// toast or for the event-based waiting dialog.
        /// </summary>
        public static event EventHandler DialogOpened;
        public static event EventHandler DialogClosed;

        #endregion

        #region Message Box

        /// <summary>
        /// Builds the MsgBoxView parameters and shows them through ShowDialogOrToast inside one
        /// dispatcher call. Any exception is logged and swallowed, and the callback is not invoked
        /// when the box falls back to a toast.
        /// </summary>
        public static void ShowMsgBox(this IDialogService dialogService, MessageBoxType type, string title, string message, bool showCloseButton = false, ICommand closeCommand = null, ICommand enterCommand = null, List<LabelLabelItem> buttons = null, bool showToggleButton = false, Action<IDialogResult> callback = null, NotificationManager notificationManager = null)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Messagebox is displayed in the entire control without buttons, so we have to give at least an "Ok" button
                    var btnOk = new LabelLabelItem { TextColorMouseOver = Colors.Gray_900, TextColorSelected = Colors.Gray_900, BackgroundMouseOver = Colors.Melnotro_Orange_Highlight, BackgroundSelected = Colors.Melnotro_Orange, Text = Resources.common__actions__ok, ButtonResult = ButtonResult.OK };
                    var btnYes = new LabelLabelItem { TextColorMouseOver = Colors.Gray_900, TextColorSelected = Colors.Gray_900, BackgroundMouseOver = Colors.Melnotro_Orange_Highlight, BackgroundSelected = Colors.Melnotro_Orange, Text = Resources.common__actions__yes, ButtonResult = ButtonResult.Yes };
                    var btnNo = new LabelLabelItem { Text = Resources.common__actions__no, ButtonResult = ButtonResult.No };

                    // Null or empty buttons get defaults: a Question gets No then Yes, and every
                    // other type gets a single Ok. The parameter is reassigned, so a caller's
                    // empty list is left untouched.
                    if (buttons == null || buttons.Count == 0)
                    {
                        buttons = type == MessageBoxType.Question ? [btnNo, btnYes] : [btnOk];
                    }

                    // The icon stays null for TextOnly and any unlisted type, while the brush is
                    // Gray_100 for every type, so only the glyph differs.
                    string icon = null;
                    var iconBrush = Colors.Gray_100;

                    switch (type)
                    {
                        case MessageBoxType.Question:
                            icon = Icons.QuestionCircle;
                            break;
                        case MessageBoxType.Warning:
                            icon = Icons.ExclamationCircle;
                            break;
                        case MessageBoxType.Error:
                            icon = Icons.TimesCircle;
                            break;
                        case MessageBoxType.Info:
                            icon = Icons.InfoCircle;
                            break;
                        case MessageBoxType.TextOnly:
                            break;
                    }

                    // ShowDialogOrToast reads Title and Message back from this set by key when it
                    // falls back to a toast.
                    var dialogParameters = new DialogParameters
                    {
                        { "Title", title },
                        { "Message", message },
                        { "Icon", icon },
                        { "IconColor", iconBrush },
                        { "ShowCloseButton", showCloseButton },
                        { "CloseCommand", closeCommand },
                        { "EnterCommand", enterCommand },
                        { "Buttons", buttons },
                        { "ShowToggleButton", showToggleButton }
                    };

                    // Show as Toast if there is already another MsgBox/Dialog open
                    ShowDialogOrToast(dialogService, "MsgBoxView", dialogParameters, callback, notificationManager);
                });
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{nameof(DialogServiceExtensions)}.{nameof(ShowMsgBox)}: Failed");
            }
        }

        /// <summary>
        /// The Cancel and OK results are fixed, but the button texts can be overridden.
        /// </summary>
        public static void ShowDecisionQuestionBox(this IDialogService dialogService, string title, string message, bool showCloseButton = false, ICommand closeCommand = null, ICommand enterCommand = null, string buttonTextCancel = null, string buttonTextOk = null, bool showToggleButton = false, Action<IDialogResult> callback = null)
        {
            // Buttons go Cancel then OK, with the no and change resource texts as defaults.
            // Callbacks get Cancel or OK, not the No or Yes of a plain Question box.
            var btnCancel = new LabelLabelItem { Text = buttonTextCancel ?? Resources.common__actions__no, ButtonResult = ButtonResult.Cancel };
            var btnOk = new LabelLabelItem { TextColorMouseOver = Colors.Gray_900, TextColorSelected = Colors.Gray_900, BackgroundMouseOver = Colors.Melnotro_Orange_Highlight, BackgroundSelected = Colors.Melnotro_Orange, Text = buttonTextOk ?? Resources.common__actions__change, ButtonResult = ButtonResult.OK };

            // No notification manager is passed, so a toast fallback resolves one from the
            // container.
            dialogService.ShowMsgBox(MessageBoxType.Question, title, message, showCloseButton, closeCommand, enterCommand, [btnCancel, btnOk], showToggleButton, callback);
        }

        #endregion

        #region Login Dialog

        public static void ShowLogin(this IDialogService dialogService, Device device, bool isvCastPINLogin, Action<IDialogResult> callback)
        {
            var dialogParameters = new DialogParameters { { "Device", device }, { "vCastPINLogin", isvCastPINLogin } };
            ShowDialogOrToast(dialogService, nameof(LoginView), dialogParameters, callback);
        }

        #endregion

        #region Add Device Dialog

        public static void ShowAddDevice(this IDialogService dialogService, Action<IDialogResult> callback)
        {
            ShowDialogOrToast(dialogService, nameof(AddDeviceView), null, callback);
        }

        #endregion

        #region Close Melnotro Window Dialog

        public static void ShowCloseMelnotroWindow(this IDialogService dialogService, Device device, bool showDesktopWindow, Action<IDialogResult> callback)
        {
            // ShowMelnotroWindows is fixed to true here, while the share dialogs take it from the
            // caller or fix it to false.
            var dialogParameters = new DialogParameters { { "Device", device }, { "ShowDesktopWindow", showDesktopWindow }, { "ShowMelnotroWindows", true } };
            ShowDialogOrToast(dialogService, nameof(CloseMelnotroWindowView), dialogParameters, callback);
        }

        #endregion

        #region Share Content Dialog

        public static void ShowShareContent(this IDialogService dialogService, Device device, bool isSharedInMeeting, bool isCameraBackActive, Action<IDialogResult> callback)
        {
            var dialogParameters = new DialogParameters { { "Device", device }, { "ShowMelnotroWindows", isSharedInMeeting }, { "IsCameraBackActive", isCameraBackActive } };
            ShowDialogOrToast(dialogService, nameof(ShareContentView), dialogParameters, callback);
        }

        public static void ShowSelectSharedContent(this IDialogService dialogService, Device device, bool showCandidatesOnly, Action<IDialogResult> callback)
        {
            // Reuses ShareContentView in a selection mode: IsSelectSharedContentView marks it,
            // ShowMelnotroWindows is fixed false and ShowCandidatesOnly comes from the caller.
            var dialogParameters = new DialogParameters { { "Device", device }, { "ShowMelnotroWindows", false }, { "IsSelectSharedContentView", true }, { "ShowCandidatesOnly", showCandidatesOnly } };
            ShowDialogOrToast(dialogService, nameof(ShareContentView), dialogParameters, callback);
        }

        #endregion

        #region WebRTCService

        public static void ShowAddOrEditWebRTCService(this IDialogService dialogService, WebRTCServiceEntry serviceEntry, Action<IDialogResult> callback)
        {
            var dialogParameters = new DialogParameters { { "Service", serviceEntry } };
            ShowDialogOrToast(dialogService, nameof(AddOrEditWebRTCServiceView), dialogParameters, callback);
        }

        #endregion

        #region Invite Participants Dialog

        public static void ShowInviteParticipants(this IDialogService dialogService, string meetingLink, Action<string> copyMeetingLink, Action<string> shareMeetingLink)
        {
            var dialogParameters = new DialogParameters { { "Link", meetingLink }, { "Copy", copyMeetingLink }, { "Share", shareMeetingLink } };
            ShowDialogOrToast(dialogService, nameof(InviteParticipantsView), dialogParameters, null);
        }

        #endregion

        #region Waiting Dialog

        public static void ShowWaitingDialog(this IDialogService dialogService, Task task, string title, string text)
        {
            var dialogParameters = new DialogParameters { { "Task", task }, { "Title", title }, { "Text", text } };
            ShowDialogOrToast(dialogService, nameof(WaitingView), dialogParameters, null);
        }

        /// <summary>
        /// Uses the non-modal Show, so Invoke returns once the view is open. The count, the open
        /// and close events and the toast check are all skipped, so IsDialogOpen stays false while
        /// this view is visible.
        /// </summary>
        internal static void ShowWaitingDialog(this IDialogService dialogService, IWaitingWindowEvent customEvent, string title, string text)
        {
            Dispatcher.Invoke(() =>
            {
                dialogService.Show(nameof(WaitingView), new DialogParameters { { "Event", customEvent }, { "Title", title }, { "Text", text } }, null);
            });
        }

        #endregion

        #region Settings Dialog

        /// <summary>
        /// Raises DialogOpened first and DialogClosed after the modal call returns, but leaves the
        /// open-dialog count unchanged. While settings are open, message boxes still open as
        /// dialogs and the main window can still be minimized.
        /// </summary>
        public static void ShowSettings(this IDialogService dialogService)
        {
            var args = new DialogEventArgs { ViewName = nameof(SettingsView) };
            DialogOpened?.Invoke(null, args);

            Dispatcher.Invoke(() =>
            {
                m_settingsDialogOpen = true;
                dialogService.ShowDialog(nameof(SettingsView));
                m_settingsDialogOpen = false;
            });

            DialogClosed?.Invoke(null, args);
        }

        #endregion

        #region ShowDialog

        /// <summary>
        /// Central path for modal dialogs. It picks a notification manager, then either diverts a
        /// message box to a toast when a dialog is already open, or counts and shows the dialog on
        /// the dispatcher between the two events.
        /// </summary>
        private static void ShowDialogOrToast(IDialogService dialogService, string viewName, DialogParameters param, Action<IDialogResult> callback, INotificationManager notificationManager = null)
        {
            // Without a passed manager, one is resolved from the Prism Unity container on every
            // call, giving null if the application is not a PrismApplication. Either way the
            // result overwrites the shared static field.
            if (notificationManager == null)
            {
                m_notificationManager = (Application.Current as Prism.Unity.PrismApplication)?.Container?.Resolve(typeof(NotificationManager)) as NotificationManager;
            }
            else
            {
                m_notificationManager = (NotificationManager)notificationManager;
            }

            var message = $"{nameof(DialogServiceExtensions)}.{nameof(ShowDialogOrToast)}({viewName})";

            // When an old crashed MsgBox/Dialog was not removed from the Overlay,
            // show a toast instead, so we can get a hint about what went wrong
            if (m_openDialogCount > 0 && viewName.Equals("MsgBoxView"))
            {
                var title = param.GetValue<string>("Title");
                var boxMessage = param.GetValue<string>("Message");
                m_logger.Error($"{message}: Dialog already open, show toast instead of msg box ({(string.IsNullOrEmpty(title) ? string.Empty : title + ": ")}{boxMessage})");
                // ShowAsync is not awaited. With no manager resolved, nothing is shown and only
                // the log entry remains.
                m_notificationManager?.ShowAsync(new NotificationContent { Title = title, Message = boxMessage, Type = NotificationType.Warning }, expirationTime: TimeSpan.FromMinutes(1));
                return;
            }

            var args = new DialogEventArgs { ViewName = viewName, Parameters = param };
            DialogOpened?.Invoke(null, args);

            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Counting before ShowDialog means that a message box opened by code running
                    // inside this dialog sees a count of at least 1 and becomes a toast.
                    m_openDialogCount++;
                    Application.Current?.MainWindow.Focus();
                    dialogService.ShowDialog(viewName, param, callback);
                }
                finally
                {
                    m_openDialogCount--;
                }
            });

            // Runs after the modal call returns; if ShowDialog threw, the exception leaves Invoke
            // and this event is skipped.
            DialogClosed?.Invoke(null, args);
        }

        #endregion
    }
}
