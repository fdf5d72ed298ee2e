/*
 * Drives the sign-in for the Teams meeting service inside a WebView2 supplied by the base class.
 * It starts the OAuth authorization-code flow, watches navigations for the redirect that carries
 * the code, and passes the code to Authenticate. While a sign-in page is showing, a one-shot timer
 * keeps injecting a script that hooks the stay-signed-in dialog's buttons. Their posted messages
 * set m_useLongLease, which later decides whether stored cookies last 89 days or 55 minutes.
 * Whenever a Teams page loads, the login cookies are checked, and ParseCookies turns them into
 * JSON for the communicator. Closing or tearing down the view stops the timer and unhooks the
 * message handler.
 */
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using dalviNo.Common;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models.Meetings;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json.Nodes;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Text.Json;
using System.Web;

namespace dalviNo.ViewModels
{
    public class TeamsLoginViewModel : OAuthLoginViewModelBase
    {
        protected override string LoginUrl => "https://teams.cloud.microsoft";

        protected override string OAuthUrl => "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";

        private readonly string AlternateLoginUrl = "https://teams.live.com";

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when the KMSI checkbox and both buttons exist, after attaching click
        /// handlers that post longLease for the confirm button and shortLease for the back button.
        /// If the checkbox exists but a button is missing, the function returns undefined. That is
        /// not the text true, so it counts as not found and polling continues.
        /// </summary>
        private const string JS_KMSI_INPUT = "(function() { " +
                                                  "var elem = document.getElementById('KmsiCheckboxField'); " +
                                                  "if (elem != null) " +
                                                  "{ " +
                                                    "var btn = document.getElementById('idSIButton9'); " +
                                                    "var btnBack = document.getElementById('idBtn_Back'); " +
                                                    "if (btnBack != null && btn != null) " +
                                                    "{ " +
                                                      "btn.addEventListener('click', function() { chrome.webview.postMessage('longLease'); }); " +
                                                      "btnBack.addEventListener('click', function() { chrome.webview.postMessage('shortLease'); }); " +
                                                      "return true; " +
                                                    "} " +
                                                  "} " +
                                                  "else return false; " +
                                                "})()";

        /// <summary>
        /// Written by OnBrowserJavascriptMessageReceived and read by ParseCookies to choose the
        /// cookie lease length.
        /// </summary>
        private bool m_useLongLease;
        /// <summary>
        /// Non-null only while KMSI polling is active. Browser_NavigationCompleted creates a new
        /// timer only when this is null, so stopping must also null it.
        /// </summary>
        private Timer? m_attachJSMessageToKMSIDialogTimer;



        [Obsolete("Use only for DesignInstance", true)]
        public TeamsLoginViewModel()
            : base(null, null!, null!)
        {
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
            }
        }

        public TeamsLoginViewModel(IRegionManager regionManager, ITitleBarService titleBarService, IDialogService dialogService)
            : base(regionManager, titleBarService, dialogService)
        {
        }

        #region Control event handlers
        protected override async Task<WebView2?> StartLoginProcessAsync()
        {
            // Reset before each login so that a lease choice from an earlier attempt does not
            // carry over.
            m_useLongLease = false;

            WebView2? wv2 = await base.StartLoginProcessAsync();

            // A null or uninitialized WebView is returned unchanged, without hooking script
            // messages or starting the cookie check.
            if (wv2 != null && wv2.IsInitialized)
            {
                wv2.WebMessageReceived += OnBrowserJavascriptMessageReceived;

                StartCheckLoginCookieTimer();
            }

            return wv2;
        }

        protected override void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Marshalled to the UI dispatcher before touching the WebView. Only navigations to the
            // OAuth success endpoint are handled here.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                WebView2? wv2 = WebView;
                if (wv2 != null && wv2.IsInitialized)
                {
                    string methodName = $"{nameof(TeamsLoginViewModel)}.{nameof(Browser_NavigationStarting)}";

                    if (e.Uri.StartsWith(m_communicator.OAuthSuccessEndpoint))
                    {
                        // OAuth2: Login was successful - search for the access code
                        NameValueCollection queryParams = HttpUtility.ParseQueryString(e.Uri.Substring(e.Uri.IndexOf('?') + 1));
                        // For a redirect such as endpoint?code=abc&state=x, the text after the
                        // first '?' parses to code=abc, so Authenticate receives abc. If there is
                        // no '?', IndexOf gives -1 and the whole URI is parsed.
                        string authCode = queryParams.Get("code") ?? string.Empty;

                        if (!string.IsNullOrEmpty(authCode))
                        {
                            Authenticate(authCode);
                        }
                        else
                        {
                            // Without a code, the error and error_subcode query values are logged
                            // and a login error dialog is shown instead of authenticating.
                            m_logger.Error($"{methodName}: Failed to get OAuth code ({queryParams.Get("error") ?? string.Empty}, {queryParams.Get("error_subcode") ?? string.Empty})");

                            ShowLoginError(dalviNo.Properties.Resources.dialog__login_oauth__teams__title,
                                            dalviNo.Properties.Resources.dialog__login_oauth__teams__oauth_failed__message, true);
                        }
                    }
                }
            });
        }

        protected override void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Sets the WebView's visibility from the loaded page. Sign-in pages are shown and
            // start KMSI polling. Failed loads are shown so the error page is visible. A
            // successful load of the Teams app is hidden, while other successful pages stay
            // visible.
            Application.Current?.Dispatcher.BeginInvoke(() => 
            {
                WebView2? wv2 = WebView;
                if (wv2 != null && wv2.IsInitialized)
                {
                    string methodName = $"{nameof(TeamsLoginViewModel)}.{nameof(Browser_NavigationCompleted)}";

                    // Checks the WebView's current Source rather than the event args, ignoring
                    // case. Any URL containing either sign-in host counts as a sign-in page.
                    if (wv2.Source.AbsoluteUri.Contains("login.microsoftonline.com", StringComparison.CurrentCultureIgnoreCase) ||
                        wv2.Source.AbsoluteUri.Contains("login.live.com", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Current URL indicates that user has to sign in...
                        SetWebViewVisibility(Visibility.Visible);

                        // Check if we has to inject JS to get informed about the KMSI dialog
                        if (m_attachJSMessageToKMSIDialogTimer == null)
                        {
                            // A 500 ms one-shot timer. With AutoReset off it fires once, and
                            // AttachJSMessageToKMSIDialog restarts it only after each script run
                            // finishes, so polls never overlap.
                            m_attachJSMessageToKMSIDialogTimer = new Timer(500) { AutoReset = false };
                            m_attachJSMessageToKMSIDialogTimer.Elapsed += AttachJSMessageToKMSIDialog;
                            m_attachJSMessageToKMSIDialogTimer.Start();
                        }
                    }
                    else
                    {
                        // Leaving the sign-in hosts ends KMSI polling whether the load failed or
                        // succeeded.
                        if (!e.IsSuccess)
                        {
                            // Error detected...
                            m_logger.Error($"{methodName}: Error detected {e.WebErrorStatus}");

                            // Show WebView (it contains the MS login error message)
                            SetWebViewVisibility(Visibility.Visible);
                        }
                        else
                        {
                            // Current URL indicates that user has signed in
                            SetWebViewVisibility(wv2.Source.AbsoluteUri.Contains("teams.cloud.microsoft", StringComparison.CurrentCultureIgnoreCase) ? Visibility.Hidden : Visibility.Visible);
                        }

                        // Get rid of JS timer
                        StopAttachJSMessageToKMSIDialogTimer();
                    }

                    // Always when we are on a Teams page -> check login cookies...
                    if (wv2.Source.AbsoluteUri.Contains(LoginUrl, StringComparison.CurrentCultureIgnoreCase) ||
                        wv2.Source.AbsoluteUri.Contains(AlternateLoginUrl, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Runs after the visibility update for both the primary and the alternate
                        // Teams address, including when the load failed but the source matches.
                        CheckLoginCookies();
                    }
                }
            });
        }
        #endregion

        protected override void StartAuthentication(WebView2 wv2)
        {
            // A still-valid access token skips the browser flow and closes the view with true.
            // Otherwise m_authIsExecuting prevents a second start while one is in progress.
            if (m_communicator.OAuthData.IsAccessTokenValid)
            {
                CloseView(true);
            }
            else if (!m_authIsExecuting)
            {
                m_authIsExecuting = true;

                // With no stored refresh token, the browser goes to the authorization endpoint.
                // Otherwise Authenticate is called with an empty code.
                if (string.IsNullOrEmpty(m_communicator.OAuthData.RefreshToken))
                {
                    // response_mode query makes the code arrive in the redirect URL's query
                    // string, which Browser_NavigationStarting parses. offline_access asks for a
                    // refresh token.
                    List<KeyValuePair<string, string>> parameters =
                    [
                        new("client_id", m_communicator.ClientId),
                        new("response_type", "code"),
                        new("response_mode", "query"),
                        new("scope", "offline_access https://graph.microsoft.com/Calendars.Read https://graph.microsoft.com/User.Read"),
                        new("redirect_uri", m_communicator.OAuthSuccessEndpoint),
                    ];

                    wv2.CoreWebView2.Navigate(UriHelper.BuildUri(OAuthUrl, parameters));
                }
                else
                {
                    Authenticate(string.Empty);
                }
            }
        }

        protected override bool ParseCookies(List<CoreWebView2Cookie> cookies)
        {
            // Builds {"cookies": [...]} with one object per cookie and passes it, together with a
            // lease end time, to the communicator, returning its result.
            JsonObject cookiesJSON = new()
            {
                { "cookies", new JsonArray() }
            };

            // The pattern match only fetches the array created just above, so it always succeeds.
            if (cookiesJSON["cookies"] is JsonArray cookieArray)
            {
                foreach (CoreWebView2Cookie cookie in cookies)
                {
                    JsonObject cookieObj = new()
                    {
                        { "name", cookie.Name },
                        { "httpOnly", cookie.IsHttpOnly },
                        { "secure", cookie.IsSecure },
                        { "value", cookie.Value },
                        { "path", cookie.Path },
                        { "url", (cookie.IsSecure ? "https://" : "http://") + cookie.Domain.TrimStart('.') + cookie.Path },
                        { "domain", cookie.Domain },
                    };

                    // Cookies whose Expires is DateTime.MinValue get no expirationDate. Others are
                    // converted to Unix seconds through their current-culture string form. If
                    // parsing fails, the cookie is still added, just without an expiration.
                    if (cookie.Expires != DateTime.MinValue)
                    {
                        try
                        {
                            cookieObj.Add("expirationDate", DateTimeOffset.Parse(cookie.Expires.ToString()).ToUnixTimeSeconds());
                        }
                        catch (Exception)
                        {
                        }
                    }

                    cookieArray.Add(cookieObj);
                }
            }

            // The lease ends at the current UTC time plus 89 days when the user confirmed the
            // stay-signed-in dialog, and plus 55 minutes otherwise.
            return m_communicator.UpdateCookies(cookiesJSON, m_useLongLease ? DateTime.Now.ToUniversalTime().AddDays(89) : DateTime.Now.ToUniversalTime().AddMinutes(55));
        }
        
        #region Javascript interaction
        private void OnBrowserJavascriptMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string? message = e.TryGetWebMessageAsString();

            // Any message other than longLease, including shortLease, sets the choice back to
            // false.
            m_useLongLease = (message == "longLease");
        }

        private void AttachJSMessageToKMSIDialog(Object? source, ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread, so work is marshalled to the dispatcher
            // before using the WebView.
            Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                bool locKMSIDialogDetected = false;

                WebView2? wv2 = WebView;
                if (wv2 != null)
                {
                    // ExecuteScriptAsync returns the script result serialized as JSON, so a
                    // JavaScript true arrives as the text true.
                    string result = await wv2.ExecuteScriptAsync(JS_KMSI_INPUT);
                    if (result.Equals("true"))
                    {
                        locKMSIDialogDetected = true;
                    }
                }

                // Restarts the one-shot timer only while it still exists and the dialog was not
                // hooked. Polling ends once the handlers are attached, or when a stop has nulled
                // the field during the script run.
                if (m_attachJSMessageToKMSIDialogTimer != null && !locKMSIDialogDetected)
                {
                    m_attachJSMessageToKMSIDialogTimer.Start();
                }
            });
        }

        /// <summary>
        /// Stops the timer, unsubscribes it and drops it. Calling this again while the field is
        /// null does nothing.
        /// </summary>
        private void StopAttachJSMessageToKMSIDialogTimer()
        {
            if (m_attachJSMessageToKMSIDialogTimer != null)
            {
                m_attachJSMessageToKMSIDialogTimer.Stop();
                m_attachJSMessageToKMSIDialogTimer.Elapsed -= AttachJSMessageToKMSIDialog;
                m_attachJSMessageToKMSIDialogTimer = null;
            }
        }
        #endregion

        protected override void CloseView(bool? result)
        {
            // The timer is stopped before the base closes the view so that no poll runs against a
            // closing view.
            StopAttachJSMessageToKMSIDialogTimer();

            base.CloseView(result);
        }

        /// <summary>
        /// After the base teardown, this also stops the KMSI timer and removes the script message
        /// handler added in StartLoginProcessAsync.
        /// </summary>
        protected override void CloseHandlers()
        {
            base.CloseHandlers();

            StopAttachJSMessageToKMSIDialogTimer();

            if (WebView != null)
            {
                WebView.WebMessageReceived -= OnBrowserJavascriptMessageReceived;
            }
        }
    }
}
