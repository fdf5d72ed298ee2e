/*
 * Collects a user name and password for a login dialog and keeps a login-enabled flag in step with
 * whether both fields are filled. The dialog closes either with OK, carrying both values under
 * "user" and "pass", or with Cancel. When the dialog opens, the message is built from an optional
 * "url" parameter, and an Enter command is set up that closes with OK only while login is enabled.
 */
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.Properties;

namespace dalviNo.ViewModels.Dialogs
{
    public class BrowserLoginViewModel : DialogViewModelBase
    {
        #region Fields

        private string m_message = string.Empty;
        private string m_username = string.Empty;
        private string m_password = string.Empty;

        private bool m_isLoginEnabled = false;

        #endregion Fields

        #region Properties

        public string Message
        {
            get => m_message;
            set => SetProperty(ref m_message, value);
        }

        public string Username
        {
            get => m_username;
            set
            {
                // Trimming before the store turns an all-space entry into an empty one, which
                // keeps login disabled; the flag is recomputed after the store because
                // ValidateInputs reads the fields, not the incoming value.
                SetProperty(ref m_username, value.Trim());
                IsLoginEnabled = ValidateInputs();
            }
        }

        public string Password
        {
            get => m_password;
            set
            {
                SetProperty(ref m_password, value.Trim());
                IsLoginEnabled = ValidateInputs();
            }
        }

        public bool IsLoginEnabled
        {
            get => m_isLoginEnabled;
            set => SetProperty(ref m_isLoginEnabled, value);
        }

        /// <summary>
        /// A new command is built on each read, and unlike the Enter command it closes with OK
        /// without checking IsLoginEnabled.
        /// </summary>
        public ICommand LoginCommand => new DelegateCommand(CloseDialog);

        public ICommand CancelCommand => new DelegateCommand(() => RaiseRequestClose(new DialogResult(ButtonResult.Cancel)));

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Marking the designer-only constructor obsolete with error set to true makes any call to
        /// it from code a compile error.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public BrowserLoginViewModel()
        {
            _ = LicenseManager.UsageMode;
        }

        #endregion Constructors

        #region Methods

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            EnterCommand = new DelegateCommand(() =>
            {
                if (IsLoginEnabled)
                {
                    CloseDialog();
                }
            });

            // Without a "url" entry, Message keeps its previous value, which is empty on first
            // open.
            if (parameters != null && parameters.Count > 0 && parameters.ContainsKey("url"))
            {
                Message = string.Format(Resources.dialog__browser_login__message, parameters.GetValue<string>("url"));
            }
        }

        private bool ValidateInputs()
        {
            return !string.IsNullOrEmpty(m_username) && !string.IsNullOrEmpty(m_password);
        }

        private void CloseDialog()
        {
            // The credentials go out in the trimmed form the setters stored.
            RaiseRequestClose(new DialogResult(ButtonResult.OK, new DialogParameters() { { "user", m_username }, { "pass", m_password } }));
        }

        #endregion Methods
    }
}
