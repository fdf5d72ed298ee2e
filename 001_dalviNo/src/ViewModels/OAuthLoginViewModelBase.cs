/*
 * Runs an embedded web login for an OAuth service and closes the view with the outcome. On
 * navigation it sizes the web view from the main window, takes the communicator from the
 * navigation parameters and starts the login. If the access token is no longer valid but a refresh
 * token is stored, it first tries a silent refresh and closes at once if that works. Otherwise it
 * loads either a built authorization URL (Teams single sign-on without a refresh token) or the
 * derived class's login page. Once started, a one-second timer polls the web view's cookies until
 * the derived class accepts them, then hands over to StartAuthentication. Authenticate does the
 * token exchange off the UI thread and reports back on the dispatcher.
 */
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common.Threading;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models.Meetings;
using dalviNo.Properties;
using dalviNo.ViewParameters;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Task = System.Threading.Tasks.Task;

namespace dalviNo.ViewModels
{
    public abstract class OAuthLoginViewModelBase : WebViewViewModelBase<ClosableViewParameters>
    {
        /// <summary>
        /// Used only by ShowLoginError to show the failure message box.
        /// </summary>
        private readonly IDialogService m_dialogService;

        /// <summary>
        /// While true, CheckLoginCookies skips reading cookies, so polling stays idle during the
        /// single sign-on code flow.
        /// </summary>
        protected bool m_authIsExecuting;
        protected IOAuthCommunicator m_communicator;
        /// <summary>
        /// Created lazily and set back to null on stop, so a later start builds a fresh timer.
        /// </summary>
        private SynchronousTimer m_checkLoginCookieTimer;
        /// <summary>
        /// Set once when cookies are first accepted and never reset, so StartAuthentication runs at
        /// most once per instance.
        /// </summary>
        private bool m_isAuthenticating;
    private double m_webViewWidth;
    private double m_webViewHeight;

        public double WebViewWidth
        {
            get { return m_webViewWidth; }
            set { SetProperty(ref m_webViewWidth, value); }
        }
        public double WebViewHeight
        {
            get { return m_webViewHeight; }
            set { SetProperty(ref m_webViewHeight, value); }
        }

        /// <summary>
        /// Forwards the bool? result to CloseView, which only runs the base close command if it can
        /// execute.
        /// </summary>
        public ICommand CloseViewCommand => new DelegateCommand<bool?>(CloseView);

        /// <summary>
        /// Empty unless a derived class overrides it; loaded whenever no authorization URL is
        /// built.
        /// </summary>
        protected virtual string LoginUrl { get; } = string.Empty;
        /// <summary>
        /// Base address that the single sign-on path extends with the authorization query
        /// parameters.
        /// </summary>
        protected virtual string OAuthUrl { get; } = string.Empty;


        /// <summary>
        /// Design-time constructor; the Obsolete error flag makes any code call to it fail to
        /// compile, and it passes nulls to the base.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public OAuthLoginViewModelBase() : base(null, null)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {

            }
        }

        public OAuthLoginViewModelBase(IRegionManager regionManager, ITitleBarService titleBarService, IDialogService dialogService) : base(regionManager, titleBarService)
        {
            m_dialogService = dialogService;
        }

        public override async void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Only parameters stored under the empty key and of type OAuthWebViewParameters start
            // a login; otherwise nothing is sized and no login starts.
            if (navigationContext.Parameters[string.Empty] is OAuthWebViewParameters parameters)
            {
                if (Application.Current?.MainWindow is not null)
                {
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    // The web view fills the window minus its title bar, for example 1280 by 800
                    // with a 32-high bar gives 1280 by 768, and 1180 by 668 when not maximized.
                    WebViewWidth = mainWindow.ActualWidth;
                    WebViewHeight = mainWindow.ActualHeight - mainWindow.TitleBar.ActualHeight;
                    if (Application.Current.MainWindow.WindowState != WindowState.Maximized)
                    {
                        WebViewWidth -= 100;
                        WebViewHeight -= 100;
                    }
                }
                else 
                {
                    // Fixed fallback size when there is no main window.
                    WebViewWidth = 600;
                    WebViewHeight = 500;
                }

                // Must be set before StartLoginProcessAsync, which reads the communicator straight
                // away.
                m_communicator = parameters.Communicator;
                await StartLoginProcessAsync();
            }
        }

        /// <summary>
        /// Returns the loaded WebView2, or null when the silent refresh closed the view.
        /// </summary>
        protected virtual async Task<WebView2> StartLoginProcessAsync()
        {
            m_authIsExecuting = false; // cookies can be accessed while logged in. if logout was not pressed and oauth restarted
            if (!m_communicator.OAuthData.IsAccessTokenValid && !string.IsNullOrEmpty(m_communicator.OAuthData.RefreshToken))
            {
                // The && chain short-circuits, so UpdateUserInfo only runs after a successful
                // Authenticate; any failed check falls through to the browser login.
                if (m_communicator.Authenticate() == OAuthCommStatus.Success && m_communicator.UpdateUserInfo() == OAuthCommStatus.Success && m_communicator.IsLoggedInWithValidCookies)
                {
                    CloseView(true);
                    return null;
                }
            }

            // Teams with SSO
            if (Settings.Default.WebView2AllowSSOUsingOSPrimaryAccount && m_communicator is TeamsCommunicator)
            {
                m_authIsExecuting = true; // set this to false on close to allow cookies to be seen again
                // With a refresh token already stored, this path falls back to the regular login
                // page with the cookie check enabled.
                if (string.IsNullOrEmpty(m_communicator.OAuthData.RefreshToken))
                {
                    // Requests an authorization code returned in the redirect query string, with
                    // offline_access for a refresh token plus read access to calendars and the
                    // user profile.
                    var parameters = new List<KeyValuePair<string, string>>(5)
                    {
                        new KeyValuePair<string, string>("client_id", m_communicator.ClientId),
                        new KeyValuePair<string, string>("response_type", "code"),
                        new KeyValuePair<string, string>("response_mode", "query"),
                        new KeyValuePair<string, string>("scope", "offline_access https://graph.microsoft.com/Calendars.Read https://graph.microsoft.com/User.Read"),
                        new KeyValuePair<string, string>("redirect_uri", m_communicator.OAuthSuccessEndpoint)
                    };

                    string url = UriHelper.BuildUri(OAuthUrl, parameters).ToString();
                    return await CreateBrowserAndLoadUrlAsync(url);
                }
                else
                {
                    m_authIsExecuting = false;
                    return await CreateBrowserAndLoadUrlAsync(LoginUrl);
                }
            }

            // Path for every other case; m_authIsExecuting stays false, so cookie polling can
            // proceed.
            return await CreateBrowserAndLoadUrlAsync(LoginUrl);
        }

        /// <summary>
        /// The empty default lets callers start authentication without an authorization code.
        /// </summary>
        protected void Authenticate(string oAuthCode = "")
        {
            // Runs on a thread-pool thread; the task's result is Authenticate's failure status, or
            // UpdateUserInfo's status when Authenticate succeeded.
            Task.Run(() =>
            {
                // Step 1: Authentication
                var authStatus = m_communicator.Authenticate(oAuthCode);

                // Step 2: Verification
                return authStatus == OAuthCommStatus.Success ? m_communicator.UpdateUserInfo() : authStatus;

            }).ContinueWith(t => Application.Current?.Dispatcher.Invoke(new Action(() =>
            {
                // Success closes the view with true; every other status shows an error and closes
                // with false.
                if (t.Result == OAuthCommStatus.Success)
                {
                    CloseView(true);
                    return;
                }

                // Zoom gets Zoom texts and any other communicator gets Teams texts;
                // CommunicationFailed selects the API message, any other failure the generic OAuth
                // message.
                if (m_communicator is ZoomCommunicator)
                {
                    if (t.Result == OAuthCommStatus.CommunicationFailed)
                    {
                        ShowLoginError(Resources.dialog__login_oauth__zoom__title, Resources.dialog__login_oauth__zoom__api_communication_failed__message);
                    }
                    else
                    {
                        ShowLoginError(Resources.dialog__login_oauth__zoom__title, Resources.dialog__login_oauth__zoom__oauth_failed__message);
                    }
                }
                else
                {
                    if (t.Result == OAuthCommStatus.CommunicationFailed)
                    {
                        ShowLoginError(Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__teams__api_communication_failed__message);
                    }
                    else
                    {
                        ShowLoginError(Resources.dialog__login_oauth__teams__title, Resources.dialog__login_oauth__teams__oauth_failed__message);
                    }
                }
            })));
        }

        /// <summary>
        /// With the default closeView, the view is closed with false after the message box call.
        /// </summary>
        protected void ShowLoginError(string title, string message, bool closeView = true)
        {
            m_dialogService.ShowMsgBox(MessageBoxType.Error, title, message);

            if (closeView)
            {
                CloseView(false);
            }
        }

        /// <summary>
        /// Checking CanExecute first means a result the base command refuses is ignored rather than
        /// forced.
        /// </summary>
        protected virtual void CloseView(bool? result)
        {
            if (base.CloseViewCommand.CanExecute(result))
            {
                base.CloseViewCommand.Execute(result);
            }
        }

        /// <summary>
        /// Timer callback; does nothing until the web view exists and is initialized.
        /// </summary>
        protected void CheckLoginCookies()
        {
            var webView = WebView;
            if (webView != null && webView.IsInitialized)
            {
                // CoreWebView2 must be used on the UI thread, so the cookie read is marshalled
                // through the dispatcher.
                Application.Current?.Dispatcher.Invoke(async () =>
                {
                    if (!m_authIsExecuting)
                    {
                        // If the web view is disposed between the check and the cookie read, the
                        // exception is swallowed so closing mid-poll does not throw.
                        try
                        {
                            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(string.Empty);
                            if (cookies.Count > 0 && ParseCookies(cookies))
                            {
                                // Guards against a second start when two polls both see valid
                                // cookies before the timer has stopped.
                                if (!m_isAuthenticating)
                                {
                                    m_isAuthenticating = true;
                                    StopCheckLoginCookieTimer();
                                    StartAuthentication(webView);
                                }
                            }
                        }
                        catch (ObjectDisposedException) { }
                    }
                });
            }
        }

        /// <summary>
        /// Derived classes decide whether the current cookies show a completed login.
        /// </summary>
        protected abstract bool ParseCookies(List<CoreWebView2Cookie> cookies);
        /// <summary>
        /// Receives the same web view whose cookies were accepted.
        /// </summary>
        protected abstract void StartAuthentication(WebView2 wv2);

        /// <summary>
        /// Does nothing if a timer already exists, so repeated calls never stack timers; it fires
        /// CheckLoginCookies every second.
        /// </summary>
        protected void StartCheckLoginCookieTimer()
        {
            if (m_checkLoginCookieTimer == null)
            {
                m_checkLoginCookieTimer = new SynchronousTimer(CheckLoginCookies, new TimeSpan(0, 0, 1));
                m_checkLoginCookieTimer.Start(0, false);
            }
        }

        /// <summary>
        /// Skips Stop on a timer that is already disabled and drops the reference in either case.
        /// </summary>
        private void StopCheckLoginCookieTimer()
        {
            if (m_checkLoginCookieTimer != null)
            {
                if (m_checkLoginCookieTimer.IsEnabled)
                {
                    m_checkLoginCookieTimer.Stop();
                }

                m_checkLoginCookieTimer = null;
            }
        }
    }
}
