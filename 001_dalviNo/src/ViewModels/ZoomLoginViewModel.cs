/*
 * Handles Zoom OAuth login in an embedded browser. StartLoginProcessAsync first lets the base
 * create the browser, then tries to load a saved, unexpired cookie set from the communicator into
 * the WebView2 cookie store and start authentication. It also arms a one-shot 5-second timer that,
 * unless a success redirect arrives first, logs out, deletes cookies and returns to the sign-in
 * page. Without usable cookies it calls StartCheckLoginCookieTimer instead. Completed navigations
 * are handled on the UI thread: a redirect to the success endpoint passes its "code" query value
 * to Authenticate, and other pages go to CheckLoginCookies. ParseCookies writes browser cookies
 * back in the same JSON shape with an 89-day expiry.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Zoom OAuth Login
    /// </summary>
    public class ZoomLoginViewModel : OAuthLoginViewModelBase
    {
        #region Protected properties

        /// <inheritdoc />
        protected override string LoginUrl => "https://zoom.us/signin";
        /// <inheritdoc />
        protected override string OAuthUrl => "https://zoom.us/oauth/authorize";

        #endregion

        #region Ctor
        /// <summary>
        /// ZoomLoginViewModel c'tor for DesignInstance
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public ZoomLoginViewModel() : base(null!, null!, null!)
        {
            // The result is discarded. The design-time constructor passes null services to the
            // base.
            DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }

        /// <summary>
        /// ZoomLoginViewModel c'tor
        /// </summary>
        /// <param name="regionManager">IRegionManager</param>
        /// <param name="titleBarService">ITitleBarService</param>
        /// <param name="dialogService">IDialogService</param>
        public ZoomLoginViewModel(IRegionManager regionManager, ITitleBarService titleBarService, IDialogService dialogService)
            : base(regionManager, titleBarService, dialogService)
        {
        }

        #endregion

        #region OAuthLoginViewModelBase Overrides

        /// <inheritdoc />
        protected override async Task<WebView2> StartLoginProcessAsync()
        {
            // The base creates the browser first. Cookie restore and timers run only if the
            // returned control is initialized.
            WebView2 wv2 = await base.StartLoginProcessAsync();

            if (wv2 is not null && wv2.IsInitialized)
            {
                // Stored cookies are a JSON object with a "cookies" array, the shape ParseCookies
                // writes.
                if (!string.IsNullOrEmpty(m_communicator.Cookies))
                {
                    // Check first if we have to much time since the last login
                    if (DateTime.Now.ToUniversalTime() < m_communicator.CookiesExpirationDate)
                    {
                        // An optional diagnostic dump controlled by a logging setting. The file
                        // name carries a millisecond timestamp, so successive dumps get distinct
                        // names.
                        if (LoggingSettings.Default.LogCookies)
                        {
                            string strNewFileName = Path.Combine(App.AppTmpPath, $"{DateTime.Now:yyyy-MM-dd HH-mm-ss-fff}_Zoom_StartLoginProcessAsync.txt");
                            JsonHelper.SaveCookiesToFile(m_communicator.Cookies, strNewFileName, true);
                        }

                        try
                        {
                            // A parse failure, a missing array or a non-object root throws into
                            // the catch below. Execution then falls through to
                            // StartCheckLoginCookieTimer.
                            JsonArray? cookies = JsonNode.Parse(m_communicator.Cookies)!.AsObject()["cookies"] as JsonArray;

                            CoreWebView2CookieManager? cookieManager = wv2.CoreWebView2.CookieManager;

                            if (cookieManager is not null)
                            {
                                foreach (var cookie in cookies!)
                                {
                                    // Name, value, domain and path are required parts of each
                                    // cookie. The httpOnly, secure and expiry fields are applied
                                    // only when present.
                                    var newCookie = cookieManager.CreateCookie(cookie!["name"]?.ToString(), cookie!["value"]?.ToString(), cookie!["domain"]?.ToString(), cookie!["path"]?.ToString());

                                    if (cookie!["httpOnly"] != null)
                                    {
                                        // The flag is read through its string form, so JSON true
                                        // and false parse as booleans.
                                        newCookie.IsHttpOnly = bool.Parse(cookie!["httpOnly"]!.ToString());
                                    }

                                    if (cookie!["secure"] != null)
                                    {
                                        newCookie.IsSecure = bool.Parse(cookie!["secure"]!.ToString());
                                    }

                                    if (cookie!["expirationDate"] != null)
                                    {
                                        // The expiry is stored in Unix seconds and may be
                                        // fractional; the cast truncates it. For example,
                                        // "1700000000.75" becomes 1700000000, then a DateTime
                                        // holding that UTC time.
                                        newCookie.Expires = DateTimeOffset.FromUnixTimeSeconds((long)double.Parse(cookie!["expirationDate"]!.ToString())).DateTime;
                                    }

                                    // Replaces any existing cookie that matches it, or adds it as
                                    // new.
                                    cookieManager.AddOrUpdateCookie(newCookie);
                                }
                            }

                            // Authentication starts only after all cookies are in the store, so
                            // the pages it opens see the restored session.
                            StartAuthentication(wv2);

                            // Cookies are available, but may have expired. So start a timer to refresh the token after WebView is prepared
                            // If token refresh fails, execute a complete new login with user input
                            m_tokenRefreshTimer = new() { AutoReset = false, Interval = 5000 }; // 5 sec. should be sufficient
                            // AutoReset false makes the timer fire once. Elapsed runs on a
                            // thread-pool thread, which is why its handler dispatches to the UI
                            // thread.
                            m_tokenRefreshTimer.Elapsed += TokenRefreshTimer_Elapsed;
                            m_tokenRefreshTimer.Start();

                            // Returns early, so StartCheckLoginCookieTimer is not started on the
                            // cookie-restore path.
                            return wv2;
                        }
                        catch(Exception ex)
                        {
                            // Injection failures are logged, and the method continues to the
                            // cookie check timer below.
                            m_logger.Error(ex, $"{nameof(ZoomLoginViewModel)}.{nameof(StartLoginProcessAsync)}: Failed to inject cookies");
                        }
                    }
                }

                // Reached when there are no stored cookies, when they are past their expiration
                // date, or when injecting them failed.
                StartCheckLoginCookieTimer();
            }

            return wv2;
        }

        /// <inheritdoc />
        protected override void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Browser_NavigationCompleted events are sent from another thread, so switch to UI thread here to handle these events
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // WebView is read on the UI thread and may already be null after the control
                // unloads.
                var wv2 = WebView;

                if (wv2 is not null && wv2.IsInitialized)
                {
                    string strMethodName = $"{nameof(ZoomLoginViewModel)}.{nameof(Browser_NavigationCompleted)}";

                    if (!e.IsSuccess)
                    {
                        m_logger.Error($"{strMethodName}: Error detected: {e.WebErrorStatus}");
                    }

                    // Set Visibility per default to Hidden, so CoreWebView2_NavigationCompleted will not be disturbed
                    // This is executed only if we don't have a token refresh timer running
                    if (m_tokenRefreshTimer is null)
                    {
                        SetWebViewVisibility(wv2.Source.AbsoluteUri.Contains(m_communicator.OAuthSuccessEndpoint)
                            ? Visibility.Hidden : Visibility.Visible);
                    }

                    // The OAuth success redirect is detected by a URI prefix.
                    if (wv2.Source.AbsoluteUri.StartsWith(m_communicator.OAuthSuccessEndpoint))
                    {
                        // Stopping and clearing the timer cancels the fallback full login.
                        // Clearing it also re-enables the visibility handling above for later
                        // navigations.
                        if (m_tokenRefreshTimer is not null)
                        {
                            if (m_tokenRefreshTimer.Enabled)
                            {
                                m_tokenRefreshTimer.Stop();
                            }
                            m_tokenRefreshTimer = null!;
                        }

                        // Navigation to OAuth success endpoint has occurred -> get token and login
                        string strCode = HttpUtility.ParseQueryString(
                            wv2.Source.AbsoluteUri.Substring(wv2.Source.AbsoluteUri.IndexOf('?') + 1)
                            ).Get("code") ?? string.Empty;

                        // For "…?code=abc&state=x", the text after '?' is "code=abc&state=x" and
                        // yields "abc". Without a '?', IndexOf returns -1, so the whole URI is
                        // parsed and "code" is normally absent, giving an empty string.
                        if (!string.IsNullOrEmpty(strCode))
                        {
                            Authenticate(strCode);
                            // After the code is handed to Authenticate, the login cookie check
                            // timer is started.
                            StartCheckLoginCookieTimer();
                        }
                        else
                        {
                            // This should never happen
                            m_logger.Error(strMethodName + $": Failed to get OAuth code");
                            // Shows the Zoom OAuth failure message. The final argument is passed
                            // as true.
                            ShowLoginError(Properties.Resources.dialog__login_oauth__zoom__title, Properties.Resources.dialog__login_oauth__zoom__oauth_failed__message, true);
                        }
                    }
                    else
                    {
                        // Every other page triggers a check of the login cookies.
                        CheckLoginCookies();
                    }
                }
            });
        }

        // Event will be called if the token refresh timer elapses (about five seconds after browser loadas cookies.
        // Token refresh itself is handled by browser via user session in background)
        private void TokenRefreshTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // This is executed async, too
            m_tokenRefreshTimer!.Stop();
            // Clearing the field lets Browser_NavigationCompleted manage visibility again and skip
            // the timer shutdown.
            m_tokenRefreshTimer = null!;

            // Reaching this point means no success redirect was seen within the 5-second interval.
            m_logger.Info($"ZoomLoginViewModel.TokenRefreshTimer_Elapsed: Token refresh failed, execute complete login");

            // Invoke runs synchronously on the UI thread, because the browser and communicator are
            // used from the timer thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Logs out and deletes every cookie so the stale session is not reused on the
                // fresh login.
                m_communicator.Logout(true);
                WebView?.CoreWebView2?.CookieManager.DeleteAllCookies();

                // Clears the flag so StartAuthentication can run again after the new sign-in.
                if (m_authIsExecuting)
                {
                    m_authIsExecuting = false;
                }

                // Sends the browser to the sign-in page for user input.
                WebView?.CoreWebView2?.Navigate(LoginUrl);
            });
        }

        /// <inheritdoc />
        protected override void StartAuthentication(WebView2 wv2)
        {
            // With a valid access token, no browser step is needed and the view closes with true.
            if (!m_communicator.OAuthData.IsAccessTokenValid)
            {
                if (!m_authIsExecuting)
                {
                    // The flag prevents a second authentication from starting while one is
                    // running. The timer handler resets it.
                    m_authIsExecuting = true;

                    // Without a refresh token, the browser is sent to the authorize URL built by
                    // UriHelper.BuildUri from OAuthUrl and these three pairs.
                    if (string.IsNullOrEmpty(m_communicator.OAuthData.RefreshToken))
                    {
                        List<KeyValuePair<string, string>> @params =
                        [
                            new("response_type", "code"),
                            new("client_id", m_communicator.ClientId),
                            new("redirect_uri", m_communicator.OAuthSuccessEndpoint)
                        ];
                        wv2.CoreWebView2.Navigate(UriHelper.BuildUri(OAuthUrl, @params));
                    }
                    else
                    {
                        // With a refresh token, Authenticate is called with an empty code.
                        Authenticate("");
                    }
                }
            }
            else
            {
                CloseView(true);
            }
        }

        /// <inheritdoc />
        protected override bool ParseCookies(List<CoreWebView2Cookie> cookies)
        {
            // Builds an object with a "cookies" array, the same shape StartLoginProcessAsync reads
            // back.
            JsonObject cookiesJson = new() { ["cookies"] = new JsonArray() };
            JsonArray? cookieArray = cookiesJson["cookies"] as JsonArray;

            foreach (var cookie in cookies)
            {
                JsonObject cookieObj = new()
                {
                    ["name"] = cookie.Name,
                    ["httpOnly"] = cookie.IsHttpOnly,
                    ["secure"] = cookie.IsSecure,
                    ["value"] = cookie.Value,
                    ["path"] = cookie.Path,
                    ["url"] = (cookie.IsSecure ? "https://" : "http://") + cookie.Domain.TrimStart('.') + cookie.Path,
                    ["domain"] = cookie.Domain
                };

                // Cookies whose Expires equals DateTime.MinValue get no expirationDate, so they
                // are restored without an expiry.
                if (cookie.Expires != DateTime.MinValue)
                {
                    try
                    {
                        // The expiry goes through ToString and back through Parse. Any failure is
                        // swallowed and drops only this cookie's expiry.
                        cookieObj.Add("expirationDate", DateTimeOffset.Parse(cookie.Expires.ToString()).ToUnixTimeSeconds());
                    }
                    catch (Exception)
                    {
                    }
                }

                cookieArray!.Add(cookieObj);
            }

            // The stored set expires 89 days from now in UTC, after which StartLoginProcessAsync
            // ignores it. The result of UpdateCookies is returned as is.
            return m_communicator.UpdateCookies(cookiesJson, DateTime.Now.ToUniversalTime().AddDays(89));
        }

        /// <inheritdoc />
        protected override void CloseHandlers()
        {
            // Adds nothing to the base behavior.
            base.CloseHandlers();
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Static logger using class name
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null while no refresh check is pending. It is set in StartLoginProcessAsync and cleared
        /// on the success redirect or when the timer elapses.
        /// </summary>
        private System.Timers.Timer m_tokenRefreshTimer = null!;
        #endregion
    }
}
