/*
 * Takes a device address typed by the user, either an IP address or a letter-only connection ID,
 * resolves it to an IP and closes the dialog with the matching device. The Address setter
 * normalises every change and keeps a space-free copy, which AddDevice parses. AddDevice runs
 * discovery on a worker task and hands the result back to the UI dispatcher. IsBusy,
 * IsAddDeviceEnabled and the two failure flags are shared state: AddDevice clears them on start,
 * and a failed parse or discovery sets them again. The key-down handler resets the failure flags
 * on the next keystroke.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Services.Dialogs;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;

using Settings = dalviNo.Properties.Settings;
using Resources = dalviNo.Properties.Resources;

namespace dalviNo.ViewModels.Dialogs;

public class AddDeviceViewModel : DialogViewModelBase
{
    private readonly NotificationManager m_notificationManager;
    private readonly IDeviceListService m_deviceListService;

    #region Fields

    /// <summary>
    /// Space-free copy of Address that AddDevice hands to connection-ID parsing; the setter
    /// refreshes it together with m_address.
    /// </summary>
    private string m_addressWithoutSpaces = string.Empty;
    private string m_address = string.Empty;
    private bool m_isIPAddressFocused = true;
    private bool m_isAddDeviceEnabled = true;
    private bool m_isBusy = false;
    private bool m_failedToConnect = false;
    private bool m_failedToParse = false;

    #endregion

    #region Properties

    public string Address
    {
        get => m_address;
        set
        {
            // if it is a valid roomId, do TrySetConnectionIDFormat()
            string formattedRoomID = TrySetConnectionIDFormat(value);
            if (formattedRoomID != null)
            {
                SetProperty(ref m_address, formattedRoomID);
                m_addressWithoutSpaces = m_address.Replace(" ", string.Empty);
            }
            else
            {
                SetProperty(ref m_address, value.Trim().ToUpper());
                m_addressWithoutSpaces = m_address;
            }
        }
    }

    public bool IsIPAddressFocused
    {
        get => m_isIPAddressFocused;
        set => SetProperty(ref m_isIPAddressFocused, value);
    }

    public bool IsAddDeviceEnabled
    {
        get => m_isAddDeviceEnabled;
        set => SetProperty(ref m_isAddDeviceEnabled, value);
    }

    public bool IsBusy
    {
        get => m_isBusy;
        set => SetProperty(ref m_isBusy, value);
    }

    public bool FailedToConnect
    {
        get => m_failedToConnect;
        set => SetProperty(ref m_failedToConnect, value);
    }

    public bool FailedToParse
    {
        get => m_failedToParse;
        set => SetProperty(ref m_failedToParse, value);
    }

    #endregion

    #region Commands

    /// <summary>
    /// Each read of these properties builds a new DelegateCommand around the same handler.
    /// </summary>
    public ICommand AddressPreviewKeyDownCommand => new DelegateCommand<KeyEventArgs>(AddressPreviewKeyDown);

    public ICommand AddDeviceCommand => new DelegateCommand(AddDevice);

    public ICommand CloseCommand => new DelegateCommand(() =>
    {
        RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
    });

    #endregion

    #region Constructor

    [Obsolete("Use only for DesignInstance", true)]
    public AddDeviceViewModel()
    {
        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
        {
        }
    }

    public AddDeviceViewModel(NotificationManager notificationManager, IDeviceListService deviceListService)
    {
        m_notificationManager = notificationManager;
        m_deviceListService = deviceListService;
    }

    #endregion

    #region Dialog Implementation

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        // Get last input from settings
        var input = Settings.Default.RegisterDeviceLastInput;
        // Restores the previous successful input, so it also passes through the Address setter's
        // formatting.
        Address = string.IsNullOrEmpty(input) ? string.Empty : input;

        // Update EnterCommand for a dialog handling specificities
        EnterCommand = new DelegateCommand(() =>
        {
            // Enter goes through the same IsAddDeviceEnabled gate as the button, so no second
            // discovery can start while one is still pending.
            if (IsAddDeviceEnabled)
            {
                AddDevice();
            }
        });
    }

    #endregion

    #region Methods

    private void AddressPreviewKeyDown(KeyEventArgs args)
    {
        // Handled stops the Enter key from also reaching other handlers, such as the dialog's own
        // EnterCommand, after AddDevice has started.
        if (args.Key == Key.Enter && IsAddDeviceEnabled)
        {
            args.Handled = true;
            AddDevice();
        }
        else if (FailedToConnect || FailedToParse)
        {
            // Any other keystroke after a failure clears the error display and re-enables the
            // button for another try.
            FailedToConnect = false;
            FailedToParse = false;
            IsAddDeviceEnabled = true;
        }
    }

    /// <summary>
    /// Flags are reset first so the button stays disabled until this attempt either closes the
    /// dialog or reports a failure.
    /// </summary>
    private void AddDevice()
    {
        DialogParameters parameters = new DialogParameters();
        IsBusy = true;
        IsAddDeviceEnabled = false;
        FailedToConnect = false;
        FailedToParse = false;
        IPAddress deviceIP = null;
        // Try parsing the room ID (xxx-xxx-xxx) and store the seed
        // Note: If succeeded, the added device will use the saved seed value if
        // its default IP is not valid
        if (DeviceIDHelper.TryParseConnectionID(m_addressWithoutSpaces.Replace(" ", string.Empty).Trim(), out IPAddress parsedIpAddress, out byte seed))
        {
            // The seed travels in the same parameters that later carry the Device, so the caller
            // receives both when the dialog closes with OK.
            parameters.Add("Seed", seed);
            deviceIP = parsedIpAddress;
        }
        // A valid IP address takes priority: it overwrites any IP derived from a connection ID,
        // while a seed that was already added stays in the parameters.
        if (DeviceIDHelper.TryParseIPAddress(Address, out IPAddress parsedAddress))
        {
            deviceIP = parsedAddress;
        }
        if (deviceIP != null)
        {
            // Save the last input
            Settings.Default.RegisterDeviceLastInput = Address;
            Settings.Default.Save();
            bool showToast = true;
            // Input is saved before the lookup, so even a failed discovery is offered again the
            // next time the dialog opens.
            Device existingDevice = m_deviceListService.AllDevices.FirstOrDefault(dev => dev.Address.Equals(deviceIP));
            if (existingDevice != null)
            {
                // A known and already found device closes the dialog at once, with no discovery
                // and no toast.
                if (existingDevice.FoundDevice)
                {
                    parameters.Add(nameof(Device), existingDevice);
                    RaiseRequestClose(new DialogResult(ButtonResult.OK, parameters));
                    return;
                }
                // A known device that is not yet found is probed again, but without the "added"
                // toast.
                showToast = false;
            }
            // Discovery runs off the UI thread. The continuation touches bindable properties and
            // closes the dialog, so it switches back through the application dispatcher, which is
            // skipped when Application.Current is null.
            Task.Run(() => DeviceDiscoveryHelper.GetDeviceWithRallaRen(deviceIP, 0)).ContinueWith(t =>
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // A null result or a device not found both count as a connection failure.
                    if (t.Result != null && t.Result.FoundDevice)
                    {
                        if (showToast)
                        {
                            m_notificationManager.ShowAsync(new NotificationContent
                            {
                                Message = Resources.dialog__add_device__successfully_added,
                                Type = NotificationType.Information,
                            }, "MainWindowToastArea");
                        }
                        parameters.Add(nameof(Device), t.Result);
                        RaiseRequestClose(new DialogResult(ButtonResult.OK, parameters));
                    }
                    else
                    {
                        // try again
                        IsBusy = false;
                        FailedToConnect = true;
                        IsAddDeviceEnabled = true;
                    }
                });
            });
        }
        else
        {
            // try again
            IsBusy = false;
            FailedToParse = true;
            IsAddDeviceEnabled = true;
        }
    }

    // update connection ID format on input:
    // only letters will be taken in, due to our connection ID regex pattern
    // the "-" will be inserted automatically after 3 and 6 characters
    private static string TrySetConnectionIDFormat(string addDeviceString)
    {
        // Only spaces are removed, so "abc def" becomes "abcdef", which is letters only with
        // length 6 and is passed to the formatter. Ten letters, or any digit, dot or other sign,
        // returns null and leaves formatting to the caller. An empty string also goes to the
        // formatter.
        string noWhitespacesString = addDeviceString.Replace(" ", string.Empty).Trim();
        if ((string.IsNullOrEmpty(noWhitespacesString) || RegexHelper.MatchesRegex(noWhitespacesString, Pattern.OnlyLetters, RegexOptions.IgnoreCase)) 
            && noWhitespacesString.Length <= 9)
        {
            return FormatHelper.FormatConnectionId(noWhitespacesString);
        }
        return null;
    }

    #endregion
}
