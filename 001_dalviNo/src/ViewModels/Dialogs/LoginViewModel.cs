/*
 * Runs a login dialog that either logs in to a device with a password or PIN or, in vCast PIN
 * mode, starts screen sharing on it with a 4-digit PIN. OnDialogOpened reads the device and the
 * mode from the dialog parameters and settles the password type and texts. For a device PIN it
 * asks the device to show the PIN, and OnDialogClosed hides it again. Typed text passes through
 * the Password setter, which filters it and sets IsLoginEnabled. Login, reached by Enter or the
 * login command, closes the dialog, or keeps it open with Failed set after a wrong entry.
 */
using Microsoft.Win32;
using Prism;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;

namespace dalviNo.ViewModels.Dialogs
{
    public class LoginViewModel : DialogViewModelBase
    {
        private readonly IScreenShareService m_screenShareService;
        private Device m_device;
        /// <summary>
        /// True selects StartvCast with a PIN; false selects a device login through DoLoginCB.
        /// </summary>
        private bool m_vCastPINLogin;
        /// <summary>
        /// Drives both the digit filter in Password and the length rule in ValidateEnteredPassword.
        /// It comes from the device, or is forced to PIN in vCast mode.
        /// </summary>
        private PasswordType m_passwordType;
        private string m_infoText;
        private string m_errorText;
        private string m_watermarkText;
        private int m_maxPasswordLength;
        private string m_password;
        private bool m_isPasswordFocused;
        private bool m_isBusy;
        private bool m_failed;
        private bool m_isLoginEnabled;
        private string m_okButtonText;


        public string InfoText
        {
            get => m_infoText;
            set => SetProperty(ref m_infoText, value);
        }

        public string ErrorText
        {
            get => m_errorText;
            set => SetProperty(ref m_errorText, value);
        }

        public string WatermarkText
        {
            get => m_watermarkText;
            set => SetProperty(ref m_watermarkText, value);
        }

        public int MaxPasswordLength
        {
            get => m_maxPasswordLength;
            set => SetProperty(ref m_maxPasswordLength, value);
        }

        public string Password
        {
            get => m_password;
            set
            {
                // Input is trimmed first, so " 1234 " is stored as "1234". In PIN mode a non-empty
                // value that int.TryParse rejects is dropped and the old value kept: typing "12a"
                // after "12" leaves "12". An empty value always passes, so the field can be
                // cleared.
                string s = value.Trim();

                if (!string.IsNullOrEmpty(s) && m_passwordType == PasswordType.PIN && !int.TryParse(s, out _))
                    return;

                SetProperty(ref m_password, s);
                IsLoginEnabled = ValidateEnteredPassword(m_password);
            }
        }

        public bool IsPasswordFocused
        {
            get => m_isPasswordFocused;
            set => SetProperty(ref m_isPasswordFocused, value);
        }

        public bool IsBusy
        {
            get => m_isBusy;
            set => SetProperty(ref m_isBusy, value);
        }

        public bool Failed
        {
            get => m_failed;
            set => SetProperty(ref m_failed, value);
        }

        public bool IsLoginEnabled
        {
            get => m_isLoginEnabled;
            set => SetProperty(ref m_isLoginEnabled, value);
        }

        public string OKButtonText
        {
            get => m_okButtonText;
            set => SetProperty(ref m_okButtonText, value);
        }

        public ICommand PasswordPreviewKeyDownCommand => new DelegateCommand<KeyEventArgs>(PasswordPreviewKeyDown);
        public ICommand LoginCommand => new DelegateCommand(Login);
        public ICommand CancelCommand => new DelegateCommand(() => RaiseRequestClose(new DialogResult(ButtonResult.Cancel)));


        public LoginViewModel()
        {
            // Fields are set directly, without change notification, and before the design-mode
            // check, so the designer shows these texts too. The limit of 63 applies to the
            // password type and is lowered to 4 for PINs in OnDialogOpened.
            m_infoText = Resources.dialog__login_password__subtitle;
            m_errorText = Resources.dialog__login_password__error;
            m_watermarkText = Resources.dialog__login_password__input_hint;
            m_maxPasswordLength = 63;
            m_password = string.Empty;
            m_isPasswordFocused = true;
            m_okButtonText = Resources.login;

            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return;

            Title = Resources.action_selection__control_btn;

            // The null-conditionals give null when there is no current application or container.
            // Login reads this service only in vCast mode.
            m_screenShareService = (((PrismApplicationBase)Application.Current)?.Container)?.Resolve(typeof(IScreenShareService)) as IScreenShareService;
        }


        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // With no parameters, m_device stays null and no EnterCommand is set.
            if (parameters == null || parameters.Count <= 0)
                return;

            m_device = parameters.GetValue<Device>("Device");

            m_device = parameters.GetValue<Device>("Device");
            m_vCastPINLogin = parameters.GetValue<bool>("vCastPINLogin");
			
            EnterCommand = new DelegateCommand(() =>
            {
                if (IsLoginEnabled)
                    Login();
            });

            // vCast mode fixes the type to PIN without asking the device. It returns before
            // SetPINStatus, and OnDialogClosed skips hiding the PIN for the same mode.
            if (m_vCastPINLogin)
            {
                Title = Resources.common__titles__share_screen;
                InfoText = Resources.dialog__login_vcast__subtitle;
                ErrorText = Resources.dialog__login_vcast__error;
                WatermarkText = Resources.dialog__login_pin__input_hint;
                OKButtonText = Resources.common__actions__share;
                m_passwordType = PasswordType.PIN;
                MaxPasswordLength = 4;
                return;
            }

            string method = nameof(LoginViewModel) + "." + nameof(OnDialogOpened);
            CommResults retVal = m_device.Commands.GetPasswordType(m_device, out m_passwordType);

            // A failed query closes the dialog with Abort and passes the result under
            // "CommResult".
            if (retVal != CommResults.OK)
            {
                m_logger.Error(method + ": Failed to get password type (Error: " + Communicator.GetError(retVal) + ")");
                RaiseRequestClose(new DialogResult(ButtonResult.Abort, new DialogParameters
                {
                    { "CommResult", retVal }
                }));
                return;
            }

            if (m_passwordType == PasswordType.PIN)
            {
                InfoText = Resources.dialog__login_pin__subtitle;
                ErrorText = Resources.dialog__login_pin__error;
                WatermarkText = Resources.dialog__login_pin__input_hint;
                MaxPasswordLength = 4;
                // The device is asked to display its PIN so it can be typed here. A failure aborts
                // the dialog the same way as above.
                retVal = m_device.Commands.SetPINStatus(m_device, true);

                if (retVal != CommResults.OK)
                {
                    m_logger.Error(method + ": Failed to show PIN (Error: " + Communicator.GetError(retVal) + ")");
                    RaiseRequestClose(new DialogResult(ButtonResult.Abort, new DialogParameters
                    {
                        { "CommResult", retVal }
                    }));
                }
            }
        }

        /// <summary>
        /// The PIN the device shows for this dialog is hidden again, however the dialog closes.
        /// </summary>
        public override void OnDialogClosed()
        {
            // This matches the only case in which OnDialogOpened turned the PIN display on. A
            // failure is only logged, and the close goes ahead.
            if (m_device != null && !m_vCastPINLogin && m_passwordType == PasswordType.PIN)
            {
                CommResults retVal = m_device.Commands.SetPINStatus(m_device, false);
                if (retVal != CommResults.OK)
                    m_logger.Error(nameof(LoginViewModel) + "." + nameof(OnDialogClosed) + ": Failed to hide PIN (Error: " + Communicator.GetError(retVal) + ")");
            }
        }

        private void PasswordPreviewKeyDown(KeyEventArgs args)
        {
            if (args.Key == Key.Enter && IsLoginEnabled)
            {
                // Marking the key handled stops WPF from routing Enter any further.
                args.Handled = true;
                Login();
                return;
            }

            // Any other key after a failed attempt clears the error and re-validates, which turns
            // login back on after Login disabled it.
            if (Failed)
            {
                Failed = false;
                IsLoginEnabled = ValidateEnteredPassword(Password);
            }
        }

        private void Login()
        {
            string method = nameof(LoginViewModel) + "." + nameof(Login);
            // Login is disabled before the call, so EnterCommand and the key handler refuse a
            // second attempt. After a wrong entry it stays off until a key press or a password
            // change re-validates.
            IsLoginEnabled = false;
            // vCast mode sends the screen-share display name with the PIN. Otherwise the password
            // goes out as UTF-8 bytes at user access level with an empty array.
            CommResults retVal = m_vCastPINLogin
                ? m_device.Commands.StartvCast(m_device, m_screenShareService.DisplayName, Password)
                : m_device.Commands.DoLoginCB(m_device, System.Text.Encoding.UTF8.GetBytes(Password), AccessLevel.User, []);

            // A connection error ends the dialog with Abort. Any other non-OK result counts as a
            // wrong entry and leaves the dialog open.
            if (retVal == CommResults.Err_Connection)
            {
                m_logger.Error(method + ": " + (m_vCastPINLogin ? "Failed to start screen sharing (Connection Error)" : "Failed to login (Connection Error)"));
                RaiseRequestClose(new DialogResult(ButtonResult.Abort, new DialogParameters
                {
                    { "CommResult", retVal }
                }));
                return;
            }

            if (retVal != CommResults.OK)
            {
                m_logger.Warn(method + ": " + (m_vCastPINLogin ? "Start screen sharing failed (Wrong PIN?)" : "Login failed (Wrong password?)"));
                Failed = true;
                IsPasswordFocused = true;
                return;
            }

            m_logger.Info(method + ": " + (m_vCastPINLogin ? "Start screen sharing successful" : "Login successful"));
            RaiseRequestClose(new DialogResult(ButtonResult.OK));
        }

        private bool ValidateEnteredPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return false;

            // The password type needs at least 6 characters and any other type exactly 4. For
            // example, "12345" fails both, "123456" passes only as a password, and "1234" passes
            // only as a PIN.
            return m_passwordType == PasswordType.Password ? password.Length >= 6 : password.Length == 4;
        }


        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
