/*
 * Runs a device connection attempt in the background while a dialog is shown, then closes the
 * dialog with the resulting device or null. When opened with parameters, it pauses device
 * discovery. It then either checks that a given "Device" is available, or uses an "Address" and
 * "Seed" to find the device (in discovery results or by probing the address), check it, and log in
 * with the seed if it is a Melnotro device. A shared cancellation token source lets Cancel stop
 * the attempt between steps, and cancel is ignored for the first 400 ms. Discovery is resumed here
 * only when no device comes back.
 */
using NLog;
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;

namespace dalviNo.ViewModels.Dialogs
{
    public class ConnectingToDeviceViewModel : DialogViewModelBase
    {
        #region Fields

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly IDeviceListService m_deviceListService;
        private readonly IDialogService m_dialogService;

        /// <summary>
        /// Every step of the attempt shares this source: Cancel signals it, and each step checks it
        /// afterwards to return null early.
        /// </summary>
        private readonly CancellationTokenSource m_cts = new CancellationTokenSource();
        /// <summary>
        /// Stays true until 400 ms after the dialog opens, so clicks in that window do nothing.
        /// </summary>
        private bool m_preventCancel = true;

        /// <summary>
        /// Doubles as the record of a user cancel: once Cancel sets it to false, the final result
        /// becomes Cancel instead of OK.
        /// </summary>
        private bool m_isCancelEnabled = true;

        #endregion Fields

        #region Properties

        public bool IsCancelEnabled
        {
            get => m_isCancelEnabled;
            set => SetProperty(ref m_isCancelEnabled, value);
        }

        public ICommand CancelCommand => new DelegateCommand(Cancel);

        #endregion Properties

        #region Constructors

        [Obsolete("Use only for DesignInstance", true)]
        public ConnectingToDeviceViewModel()
        {
            _ = LicenseManager.UsageMode;
        }

        public ConnectingToDeviceViewModel(IDeviceListService deviceListService, IDialogService dialogService)
        {
            m_deviceListService = deviceListService;
            m_dialogService = dialogService;

            // Clicking to close goes through Cancel, so it obeys the same 400 ms guard.
            ClickToCloseCommand = new DelegateCommand<MouseButtonEventArgs>((MouseButtonEventArgs args) => Cancel());
        }

        #endregion Constructors

        #region Methods

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // The guard is cleared by a thread-pool continuation after 400 ms; it only writes a
            // bool.
            Task.Delay(400).ContinueWith(_ => m_preventCancel = false);

            // With no parameters, no attempt runs and this method never requests close.
            if (parameters != null && parameters.Count > 0)
            {
                m_deviceListService.PauseDeviceDiscovery();

                Func<Device> function;
                if (parameters.ContainsKey("Device"))
                {
                    Device device = parameters.GetValue<Device>("Device");
                    // A supplied device is returned only if the availability check passes,
                    // otherwise null.
                    function = () => { return m_deviceListService.IsDeviceAvailable(device, m_cts.Token) ? device : null; };
                }
                else
                {
                    IPAddress address = parameters.GetValue<IPAddress>("Address");
                    byte seed = parameters.GetValue<byte>("Seed");
                    function = () => ConnectToDevice(address, seed, m_cts.Token);
                }

                // The work runs as a thread-pool task; the continuation hops to the UI dispatcher
                // so discovery resume and the close request happen on the UI thread.
                Task<Device>.Factory.StartNew(function).ContinueWith(t =>
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // A found device leaves discovery paused; only a null result resumes it
                        // here.
                        if (t.Result == null)
                        {
                            m_deviceListService.ResumeDeviceDiscovery();
                        }

                        // The device travels with either button result. Example: a null result
                        // with no cancel gives OK with a null device, and a cancelled step gives
                        // Cancel with null.
                        RaiseRequestClose(new DialogResult(IsCancelEnabled ? ButtonResult.OK : ButtonResult.Cancel, new DialogParameters() { { "Device", t.Result } }));
                    });
                });
            }
        }

        public void Cancel()
        {
            // While the guard is set, neither the flag nor the token changes.
            if (m_preventCancel)
                return;

            IsCancelEnabled = false;
            m_cts.Cancel();
        }

        /// <summary>
        /// Called on the background task. Returns the device, or null on cancellation, when nothing
        /// answers at the address, when the device is not available, or when a login step fails.
        /// Some of these failures show a message box, but an availability failure does not.
        /// </summary>
        private Device ConnectToDevice(IPAddress address, byte seed, CancellationToken cancelToken)
        {
            string logPrefix = $"{nameof(ConnectingToDeviceViewModel)}.{nameof(ConnectToDevice)}({address})";

            // Checks if device discovery has found the device
            Device foundDevice = m_deviceListService.AllDevices.FirstOrDefault(x => x.Address.Equals(address));
            // The address is probed directly, and the result checked for connection and power
            // state, only when discovery has not already listed it.
            if (foundDevice == null)
            {
                foundDevice = DeviceDiscoveryHelper.GetDeviceWithRallaRen(address, 0);

                if (cancelToken.IsCancellationRequested)
                    return null;

                if (foundDevice != null)
                {
                    foundDevice = DeviceDiscoveryHelper.CheckConnectionAndPowerState(foundDevice, Settings.Default.LogDeviceListUpdate);

                    if (cancelToken.IsCancellationRequested)
                        return null;
                }

                if (foundDevice != null)
                {
                    // The probed device is added to OtherDevices through BeginInvoke, so the list
                    // changes on the UI thread without this task waiting for it.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        m_deviceListService.OtherDevices.Add(foundDevice);
                    }));
                }
            }

            // Device was not found, show error message
            if (foundDevice == null)
            {
                m_logger.Info($"{logPrefix}: No device found");
                m_dialogService.ShowMsgBox(MessageBoxType.TextOnly, Resources.dialog__connecting__error__title, Resources.dialog__connecting__error__message);

                return null;
            }

            if (cancelToken.IsCancellationRequested)
                return null;

            // If the availability check fails, no message is shown and the final return gives
            // null.
            if (m_deviceListService.IsDeviceAvailable(foundDevice, cancelToken))
            {
                #region Login with IP and seed

                // Devices that are not Melnotro skip login and are returned as soon as they are
                // available.
                if (foundDevice.IsMelnotro)
                {
                    // Checks if we already have access level "User". This is necessary to avoid unnecessary logoff.
                    AccessLevel currentAccessLevel = AccessLevel.None;
                    var commResult = Commands.GetLoginLevel(foundDevice, ref currentAccessLevel);
                    if (cancelToken.IsCancellationRequested)
                        return null;

                    if (commResult != CommResults.OK)
                    {
                        m_logger.Error($"{logPrefix}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                        m_dialogService.ShowMsgBox(MessageBoxType.Error, null, Resources.dialog_device_not_available_msg);
                        return null;
                    }

                    if (currentAccessLevel == AccessLevel.User)
                    {
                        // Nothing to do
                        m_logger.Info($"{logPrefix}: Login with seed not required because we already have correct access level");
                    }
                    else
                    {
                        // The seed is sent as a one-byte array for the User level; the reply
                        // command is not read afterwards.
                        RallaRenCommand replyCommand = null;

                        // Do login with IP and seed
                        commResult = Commands.DoLoginCB(foundDevice, new byte[] { }, AccessLevel.User, new byte[] { seed }, ref replyCommand);
                        if (cancelToken.IsCancellationRequested)
                            return null;

                        if (commResult == CommResults.OK)
                        {
                            m_logger.Info($"{logPrefix}: Login with seed successful");
                        }
                        else if (commResult == CommResults.Err_AuthRequired)
                        {
                            m_logger.Info($"{logPrefix}: Login with seed failed, most likely caused by an outdated connection ID");
                        }
                        else
                        {
                            m_logger.Error($"{logPrefix}: Login with seed failed");
                            m_dialogService.ShowMsgBox(MessageBoxType.Error, null, Resources.dialog_device_not_available_msg);
                            return null;
                        }

                        // After Err_AuthRequired, the level recheck and token update are skipped,
                        // and the device is still returned.
                        if (commResult != CommResults.Err_AuthRequired)
                        {
                            // Check if login really worked, ui device can enabled access password which leads to access level none
                            commResult = Commands.GetLoginLevel(foundDevice, ref currentAccessLevel);
                            if (cancelToken.IsCancellationRequested)
                                return null;

                            if (commResult != CommResults.OK)
                            {
                                m_logger.Error($"{logPrefix}: Failed to get login level (Error: {Communicator.GetError(commResult)})");
                                m_dialogService.ShowMsgBox(MessageBoxType.Error, null, Resources.dialog_device_not_available_msg);
                                return null;
                            }

                            // A level other than User is only logged, and the device is still
                            // returned.
                            if (currentAccessLevel != AccessLevel.User)
                            {
                                m_logger.Info($"{logPrefix}: Access level still None because moderator password is enabled");
                            }
                            else
                            {
                                // The access token is refreshed only when the level is confirmed
                                // as User.
                                commResult = foundDevice.Connection.UpdateAccessToken();
                                if (cancelToken.IsCancellationRequested)
                                    return null;

                                if (commResult != CommResults.OK)
                                {
                                    m_logger.Error($"{logPrefix}: Failed to update access token (Error: {Communicator.GetError(commResult)})");
                                    m_dialogService.ShowMsgBox(MessageBoxType.Error, null, Resources.dialog_device_not_available_msg);
                                    return null;
                                }
                            }
                        }
                    }
                }

                #endregion Login with IP and seed

                return foundDevice;
            }

            return null;
        }

        #endregion Methods
    }
}
