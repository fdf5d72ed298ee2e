/*
 * Base class for meeting-service communicators that sign in with OAuth, keep login cookies and
 * fetch meetings; subclasses supply the endpoints, token storage, cookie checks and meeting query.
 * The protected Authenticate posts a form to TokenUrl, checks the reply through the subclass's
 * ValidateTokenData and writes the tokens into OAuthData. EnsureLoggedIn reuses a valid access
 * token or refreshes it through the subclass's parameterless Authenticate. Cookies come in through
 * UpdateCookies, which sorts them and passes them to SaveCookies, and are read back from encrypted
 * settings by ValidateEncryptedCookiesSetting; passing null to UpdateCookies clears them, as
 * Logout does. The HTTP client and both lock objects are static, so every instance of every
 * subclass shares them.
 */
using System;
using dalviNo.Helper;
using dalviNo.Properties;
using dalviNo.Services;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading;

namespace dalviNo.Models.Meetings
{
    public abstract class OAuthCommunicatorBase : IOAuthCommunicator
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        protected const int MAX_EVENTS_COUNT = 4;
        protected const int MAX_EVENTS_TOP_COUNT = 10;
        /// <summary>
        /// JSON text with an empty cookies array, in the shape UpdateCookies reads; it is returned
        /// whenever stored cookies are absent, unreadable or lack the login cookies.
        /// </summary>
        public const string EMPTY_COOKIES_ARRAY = "{ \"cookies\": [] }";
        /// <summary>
        /// One client for all instances of all subclasses, so per-request data such as the
        /// Authorization header goes on each message, as Authenticate does.
        /// </summary>
        protected static readonly HttpClient CommClient = new HttpClient();

        public abstract string ClientId { get; }
        public abstract string OAuthSuccessEndpoint { get; }
        public abstract string TokenUrl { get; }
        public abstract string MeetingsUrl { get; }
        public abstract string[] ValidMeetingUrls { get; }
        public abstract OAuthDataBase OAuthData { get; }
        public abstract string UserInfo { get; }
        public abstract string Cookies { get; }
        public abstract DateTime CookiesExpirationDate { get; }
        /// <summary>
        /// Each property returns one shared object on every read, so lock statements on ApiLock or
        /// SettingsLock exclude each other.
        /// </summary>
        private static readonly object m_apiLock = new object();
        private static readonly object m_settingsLock = new object();
        /// <summary>
        /// Static, so one lock object is shared by every communicator instance and subclass; the
        /// same holds for SettingsLock.
        /// </summary>
        protected static object ApiLock => m_apiLock;
        protected static object SettingsLock => m_settingsLock;
        /// <summary>
        /// True only when a token is usable now or can be refreshed, and the cookies still count:
        /// either the Teams SSO case applies or the UTC time is before CookiesExpirationDate.
        /// Example: an expired access token, a non-empty refresh token and cookies expiring
        /// tomorrow (UTC) give true; after Logout the refresh token is empty, so the result is
        /// false.
        /// </summary>
        public bool IsLoggedInWithValidCookies
        {
            get
            {
                // Teams logins using the OS primary account don't depend on the cookie expiration date
                return (this.OAuthData.IsAccessTokenValid || !string.IsNullOrEmpty(this.OAuthData.RefreshToken)) &&
                    ((Settings.Default.WebView2AllowSSOUsingOSPrimaryAccount && (this is TeamsCommunicator)) ||
                    (DateTime.Now.ToUniversalTime() < CookiesExpirationDate));
            }
        }
        public bool IsGetMeetingsRunning { get; set; } = false;
        public CancellationTokenSource GetMeetingsCTS { get; set; } = null;

        public abstract OAuthCommStatus Authenticate(string oAuthCode = "");
        public abstract OAuthCommStatus UpdateUserInfo();
        /// <summary>
        /// Returns true when cookies were stored and false when they were rejected or could not be
        /// processed; in the false cases SaveCookies is not called.
        /// </summary>
        public virtual bool UpdateCookies(JsonObject cookies, DateTime expirationDate)
        {
            // Null means clear: it goes straight to SaveCookies with the given expiry (Logout
            // passes DateTime.MinValue) and skips the login-cookie check.
            if (cookies is null)
            {
                SaveCookies(cookies, expirationDate);
                return true;
            }

            try
            {
                // Cookies without the login cookies the subclass looks for are neither logged nor
                // saved, and the method returns false.
                if (this.AreLoginCookiesFound(cookies))
                {
                    // order cookies by name to improve GUI representation
                    var cookieArray = cookies["cookies"].AsArray();
                    // The sorted list is built before Clear. Each node is re-parsed from its JSON
                    // text so the copies have no parent, because System.Text.Json will not add a
                    // node that already belongs to another parent. Entries without a name sort
                    // first, since a null key orders before any string.
                    var cookiesByPropName = cookieArray
                        .OrderBy(n => n?["name"]?.ToString())
                        .Select(n => JsonNode.Parse(n.ToJsonString()))
                        .ToList();
                    cookieArray.Clear();
                    foreach (JsonNode node in cookiesByPropName)
                    {
                        cookieArray.Add(node);
                    }

                    // The dump file name is a millisecond timestamp followed by a service label
                    // and the method name, ending in _Zoom_UpdateCookies.txt for Zoom; every
                    // communicator that is not a ZoomCommunicator is labelled Teams.
                    if (Properties.LoggingSettings.Default.LogCookies)
                    {
                        string logFilePath = Path.Combine(App.AppTmpPath,
                                                          $"{string.Format("{0:yyyy-MM-dd HH-mm-ss-fff}", DateTime.Now)}_" +
                                                              $"{((this is ZoomCommunicator) ? "Zoom" : "Teams")}_" +
                                                              $"{nameof(UpdateCookies)}.txt");
                        JsonHelper.SaveCookiesToFile(cookies.ToString(), logFilePath, true);
                    }

                    SaveCookies(cookies, expirationDate);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures such as a missing or non-array cookies entry end up here; they are only
                // logged and nothing is saved.
                m_logger.Error(ex, $"{this.GetType().Name}.{nameof(UpdateCookies)}: " +
                               $"Failed to validate cookies");
            }
            return false;
        }
        public abstract bool AreLoginCookiesFound(JsonObject cookies);
        public abstract void SaveCookies(JsonObject cookies, DateTime expirationDate);
        public abstract OAuthCommStatus GetMeetings(DateTime from,
                                                    DateTime to,
                                                    int maxEventCount,
                                                    out List<Meeting> meetings,
                                                    out List<Meeting> recurringMeetings,
                                                    CancellationToken cancelToken);

        /// <summary>
        /// Exchanges postParams for tokens at TokenUrl, returning OK at once with no request while
        /// the current access token is still valid. A transport failure returns CommunicationFailed
        /// and token data rejected by ValidateTokenData returns Failed; both leave OAuthData
        /// unchanged. Every other failure invalidates OAuthData, which also drops the refresh
        /// token.
        /// </summary>
        protected OAuthCommStatus Authenticate(List<KeyValuePair<string, string>> postParams,
                                               string authorizationHeader = null)
        {
            var methodName = this.GetType().Name + "." + nameof(Authenticate);

            if (this.OAuthData.IsAccessTokenValid)
            {
                return OAuthCommStatus.OK;
            }

            using (var postRequest = new HttpRequestMessage(HttpMethod.Post, this.TokenUrl))
            {
                string content = string.Empty;
                HttpResponseMessage response;
                string responseString;

                // Keys are sent as given and only values are percent-encoded. Example:
                // grant_type=refresh_token plus code "a b" gives
                // grant_type=refresh_token&code=a%20b; an empty list sends an empty body.
                foreach (var kvp in postParams)
                {
                    if (string.IsNullOrEmpty(content))
                    {
                        content = kvp.Key + "=" + Uri.EscapeDataString(kvp.Value);
                    }
                    else
                    {
                        content = content + "&" + kvp.Key + "=" + Uri.EscapeDataString(kvp.Value);
                    }
                }

                if (!string.IsNullOrEmpty(authorizationHeader))
                {
                    postRequest.Headers.Add("Authorization", authorizationHeader);
                }
                postRequest.Content = new StringContent(content, Encoding.UTF8,
                                                        "application/x-www-form-urlencoded");

                try
                {
                    // Blocks the calling thread on the async calls; any exception, including one
                    // that Result wraps in an AggregateException, ends in CommunicationFailed.
                    response = CommClient.SendAsync(postRequest).Result;
                    responseString = response.Content.ReadAsStringAsync().Result;
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, methodName + ": Failed to communicate with API");
                    return OAuthCommStatus.CommunicationFailed;
                }

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var jsonResponse = JsonNode.Parse(responseString).AsObject();
                        // A success status whose body carries an error member counts as a failed
                        // login; it is logged and control falls through to Invalidate.
                        if (jsonResponse.ContainsKey("error"))
                        {
                            m_logger.Error($"{methodName}: " +
                                           $"Authentication failed: {jsonResponse["error"]} " +
                                           $"({jsonResponse["error_description"]})");
                        }
                        else
                        {
                            // Missing string members become null and are left for
                            // ValidateTokenData to judge; a missing or non-numeric expires_in
                            // throws and is handled as an invalid token response.
                            var accessToken = (string)jsonResponse["access_token"];
                            var accessTokenScope = (string)jsonResponse["scope"];
                            var refreshToken = (string)jsonResponse["refresh_token"];
                            // The expiry is stored in UTC, matching IsAccessTokenValid; an
                            // expires_in of 3600 makes the token valid for one hour from now.
                            var accessTokenExpirationDate = DateTime.Now.ToUniversalTime().
                                                                            AddSeconds((int)jsonResponse["expires_in"]);
                            var isValid = ValidateTokenData(accessToken,
                                                            accessTokenScope,
                                                            refreshToken,
                                                            accessTokenExpirationDate);

                            // Only validated data is written. The return below bypasses the
                            // Invalidate at the end, so rejected data leaves the previous tokens
                            // in place.
                            if (isValid)
                            {
                                OAuthData.Update(accessToken,
                                                 accessTokenScope,
                                                 accessTokenExpirationDate,
                                                 refreshToken);
                            }

                            m_logger.Info(methodName + ": Authentication " + (isValid ? "successful" : "failed"));
                            return isValid ? OAuthCommStatus.OK : OAuthCommStatus.Failed;
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, methodName + ": Authentication failed: invalid token response");
                    }
                }
                else
                {
                    try
                    {
                        // Error replies are logged with whichever optional OAuth error members are
                        // present; a body that is not a JSON object is logged raw through the
                        // catch.
                        var jsonResponse = JsonNode.Parse(responseString).AsObject();
                        if (jsonResponse.ContainsKey("error"))
                        {
                            var errorDesc = jsonResponse.ContainsKey("error_description") ?
                                            $": {jsonResponse["error_description"]}" : string.Empty;
                            var timestamp = jsonResponse.ContainsKey("timestamp") ?
                                            $", Timestamp: {jsonResponse["timestamp"]}" : string.Empty;
                            var errorURI = jsonResponse.ContainsKey("error_uri") ?
                                           $", URI: {jsonResponse["error_uri"]}" : string.Empty;
                            var traceID = jsonResponse.ContainsKey("trace_id") ?
                                          $", TraceID: {jsonResponse["trace_id"]}" : string.Empty;
                            var correlationID = jsonResponse.ContainsKey("correlation_id") ?
                                                $", CorrelationID: {jsonResponse["correlation_id"]}" : string.Empty;

                            m_logger.Error($"{methodName}: " +
                                           $"Authentication request failed: {jsonResponse["error"]}" +
                                           $"{errorDesc}{timestamp}{errorURI}{traceID}{correlationID}");
                        }
                        else
                        {
                            m_logger.Error(methodName + ": Authentication request failed: " + responseString);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, methodName + ": Authentication request failed: " + responseString);
                    }
                }

                // Reached by every failure other than a transport failure or rejected token data;
                // afterwards the refresh token is empty, so EnsureLoggedIn returns Unauthorized
                // until a new login.
                OAuthData.Invalidate();
                return OAuthCommStatus.Failed;
            }
        }
        /// <summary>
        /// Drops the tokens at once. With deleteCookies, the stored cookies are cleared through the
        /// null path of UpdateCookies, with DateTime.MinValue as the expiry.
        /// </summary>
        public void Logout(bool deleteCookies = true)
        {
            this.OAuthData.Invalidate();
            if (deleteCookies)
            {
                this.UpdateCookies(null, DateTime.MinValue);
            }

            // we're back to default state
            if (this is TeamsCommunicator &&
                Settings.Default.TeamsOldOrPrivateAccount)
            {
                Settings.Default.TeamsOldOrPrivateAccount = false;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Each required scope only has to appear as a substring of currentScopes, so "Read" passes
        /// against "ReadWrite"; an empty requiredScopes array always passes.
        /// </summary>
        protected static bool ValidateAccessTokenScopes(string[] requiredScopes, string currentScopes)
        {
            foreach (var requiredScope in requiredScopes)
            {
                if (!currentScopes.Contains(requiredScope))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Turns an encrypted cookie setting into JSON text. An empty setting returns
        /// EMPTY_COOKIES_ARRAY without touching storage. A value that fails to decrypt or parse, or
        /// lacks the login cookies, also returns it, but the stored cookies are first cleared
        /// through UpdateCookies(null, ...).
        /// </summary>
        protected string ValidateEncryptedCookiesSetting(string setting)
        {
            if (string.IsNullOrEmpty(setting))
            {
                return OAuthCommunicatorBase.EMPTY_COOKIES_ARRAY;
            }

            var cookies = CryptoService.Decrypt(setting);
            if (string.IsNullOrEmpty(cookies))
            {
                // don't try to parse invalid cookies
                this.UpdateCookies(null, DateTime.MinValue);
                return OAuthCommunicatorBase.EMPTY_COOKIES_ARRAY;
            }

            try
            {
                var jsonCookies = JsonNode.Parse(cookies).AsObject();
                if (this.AreLoginCookiesFound(jsonCookies))
                {
                    // The decrypted text is returned as it is, not re-serialised from the parsed
                    // object.
                    return cookies;
                }

                // don't try to parse invalid cookies
                this.UpdateCookies(null, DateTime.MinValue);
                return OAuthCommunicatorBase.EMPTY_COOKIES_ARRAY;
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{this.GetType().Name}.{nameof(ValidateEncryptedCookiesSetting)}: " +
                               $"Failed to parse cookies");

                // don't try to parse invalid cookies
                this.UpdateCookies(null, DateTime.MinValue);
                return OAuthCommunicatorBase.EMPTY_COOKIES_ARRAY;
            }
        }
        /// <summary>
        /// Substring match against each entry of ValidMeetingUrls, so a URL with extra path or
        /// query text still matches; an empty list gives false.
        /// </summary>
        public bool CheckForValidMeetingURL(string url)
        {
            foreach (var validMeetingUrl in this.ValidMeetingUrls)
            {
                if (url.Contains(validMeetingUrl))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Called by Authenticate with the parsed token reply; returning false makes Authenticate
        /// report Failed without storing the tokens.
        /// </summary>
        protected abstract bool ValidateTokenData(string accessToken,
                                                  string accessTokenScope,
                                                  string refreshToken,
                                                  DateTime accessTokenExpirationDate);

        /// <summary>
        /// Guard before API calls: returns OK while the access token is valid, and Unauthorized
        /// with no request when there is no refresh token. Otherwise it returns the status of the
        /// subclass's Authenticate, called with its default empty code.
        /// </summary>
        protected OAuthCommStatus EnsureLoggedIn()
        {
            if (!this.OAuthData.IsAccessTokenValid)
            {
                if (string.IsNullOrEmpty(this.OAuthData.RefreshToken))
                {
                    return OAuthCommStatus.Unauthorized;
                }

                // try to refresh token
                var status = this.Authenticate();
                if (status != OAuthCommStatus.OK)
                {
                    return status;
                }
            }
            return OAuthCommStatus.OK;
        }
    }
}
