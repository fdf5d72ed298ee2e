/*
 * Talks to the Zoom REST API over OAuth: it gets or refreshes tokens, fetches the signed-in user's
 * profile, lists upcoming meetings and reads a meeting's invitation text. ZoomOAuthData keeps the
 * tokens encrypted in application settings, and login cookies are stored encrypted in settings
 * under SettingsLock. UpdateUserInfo, GetMeetings and GetInvitationLink each take ApiLock and call
 * EnsureLoggedIn first, returning its status unchanged when it is not OK. After that they send a
 * bearer-authenticated request through CommClient and block on the result. The constructor starts
 * UpdateUserInfo in the background, so UserInfo can still be empty just after construction.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using NLog;

using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Services;

using Encoding = System.Text.Encoding;

namespace dalviNo.Models.Meetings;

public class ZoomCommunicator : OAuthCommunicatorBase
{
    #region Private fields
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    #endregion

    #region Override fields / ZoomCommunicator specifics
    public override string ClientId => "YOUR_ZOOM_CLIENT_ID";

    /// <summary>
    /// Scopes a returned token must carry for ValidateTokenData to accept it.
    /// </summary>
    private readonly string[] RequestedScopes = { "user:read", "user_info:read", "meeting:read" };

    /// <summary>
    /// Also sent as redirect_uri when an authorization code is exchanged.
    /// </summary>
    public override string OAuthSuccessEndpoint => "https://vapp.example/oauth/zoom/redirect";
    private readonly string ClientSecret = "YOUR_ZOOM_CLIENT_SECRET";
    private readonly OAuthDataBase m_oAuthData = new ZoomOAuthData();
    private readonly string UserInfoUrl = "https://api.zoom.us/v2/users/me";

    public override string TokenUrl => "https://zoom.us/oauth/token";
    public override string MeetingsUrl => "https://api.zoom.us/v2/users/me/meetings?type=upcoming";
    public override string[] ValidMeetingUrls => [ "zoom.us/j/", "zoom.us/wc/", "zoom.us/meeting/" ];

    public override OAuthDataBase OAuthData => m_oAuthData;

    /// <summary>
    /// Raw JSON body of the last successful user-info call; empty until one succeeds and reset at
    /// the start of every UpdateUserInfo.
    /// </summary>
    private string m_userInfo;
    public override string UserInfo => m_userInfo;
    #endregion

    #region Override properties
    /// <summary>
    /// Read from settings through ValidateEncryptedCookiesSetting; SaveCookies writes the encrypted
    /// form.
    /// </summary>
    public override string Cookies => ValidateEncryptedCookiesSetting(Properties.Settings.Default.ZoomCookies);

    public override DateTime CookiesExpirationDate => Properties.Settings.Default.ZoomCookiesExpirationDate;
    #endregion

    #region Constructor
    public ZoomCommunicator()
    {
        // The returned status is discarded, and because UpdateUserInfo takes ApiLock, an API call
        // made right after construction waits until it finishes.
        _ = Task.Run(UpdateUserInfo);
    }
    #endregion

    #region Override methods
    public override OAuthCommStatus Authenticate(string oAuthCode)
    {
        List<KeyValuePair<string, string>> parameters =
        [
            new KeyValuePair<string, string>("client_id", ClientId)
        ];

        // With no stored refresh token the authorization code is exchanged; otherwise the refresh
        // token is used and oAuthCode is ignored.
        if (string.IsNullOrEmpty(OAuthData.RefreshToken))
        {
            // https://developers.zoom.us/docs/integrations/oauth/
            parameters.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
            parameters.Add(new KeyValuePair<string, string>("code", oAuthCode));
            parameters.Add(new KeyValuePair<string, string>("redirect_uri", OAuthSuccessEndpoint));
        }
        else
        {
            parameters.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            parameters.Add(new KeyValuePair<string, string>("refresh_token", OAuthData.RefreshToken));
        }

        // Client credentials go in an HTTP Basic header as base64 of "id:secret", and both the
        // form and the header are handed to the base Authenticate overload.
        string authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret));

        return Authenticate(parameters, authorization);
    }

    protected override bool ValidateTokenData(string accessToken, string accessTokenScope, string refreshToken, DateTime accessTokenExpirationDate)
    {
        // A token is accepted only if the access and refresh tokens are non-empty,
        // ValidateAccessTokenScopes finds RequestedScopes covered by the granted scope string, and
        // an expiry date was set.
        return !string.IsNullOrEmpty(accessToken) && ValidateAccessTokenScopes(RequestedScopes, accessTokenScope) && !string.IsNullOrEmpty(refreshToken) && accessTokenExpirationDate != DateTime.MinValue;
    }

    public override OAuthCommStatus UpdateUserInfo()
    {
        lock (ApiLock)
        {
            // Cleared first so that a failed or unauthenticated call leaves UserInfo empty rather
            // than holding an older profile.
            m_userInfo = string.Empty;

            OAuthCommStatus status = EnsureLoggedIn();
            if (status != OAuthCommStatus.OK)
            {
                return status;
            }

            string logTag = nameof(ZoomCommunicator) + "." + nameof(UpdateUserInfo);

            string responseContent = string.Empty;

            string requestUri = UriHelper.BuildUri(UserInfoUrl, [], -1);

            using HttpRequestMessage request = new(HttpMethod.Get, requestUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", OAuthData.AccessToken);

            try
            {
                // Blocks on the async call while ApiLock is held; an exception from sending or
                // reading surfaces through .Result and is caught below as CommunicationFailed.
                HttpResponseMessage response = CommClient.SendAsync(request).Result;
                responseContent = response.Content.ReadAsStringAsync().Result;

                if (!response.IsSuccessStatusCode)
                {
                    // Zoom error bodies are searched for top-level code and message; a body that
                    // is not JSON is logged raw by the inner catch, and the result is Failed
                    // either way.
                    try
                    {
                        JsonObject json = JsonNode.Parse(responseContent)!.AsObject();
                        if (json.ContainsKey("code") && json.ContainsKey("message"))
                        {
                            m_logger.Error($"{logTag}: Retrieving Zoom user infos failed: {json["code"]}, {json["message"]}");
                        }
                        else
                        {
                            m_logger.Error($"{logTag}: Retrieving Zoom user infos failed: {responseContent}");
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, $"{logTag}: Retrieving Zoom user infos failed: {responseContent}");
                    }

                    return OAuthCommStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{logTag}: Failed to communicate with API");

                return OAuthCommStatus.CommunicationFailed;
            }

            // Stored only after a success status, so UserInfo never holds an error body.
            m_userInfo = responseContent;

            return OAuthCommStatus.OK;
        }
    }

    public override OAuthCommStatus GetMeetings(DateTime from, DateTime to, int maxEventCount, out List<Meeting> meetings, out List<Meeting> recurringMeetings, CancellationToken cancelToken)
    {
        lock (ApiLock)
        {
            // Both out lists are created before any return, so callers never receive null, though
            // the lists may be empty or partly filled.
            meetings = new List<Meeting>();
            recurringMeetings = new List<Meeting>();

            OAuthCommStatus status = EnsureLoggedIn();
            if (status != OAuthCommStatus.OK)
            {
                return status;
            }

            // Cancellation returns OK, not a separate status; at this point the lists are empty,
            // but at the later checks they may already hold meetings.
            if (cancelToken.IsCancellationRequested)
            {
                return OAuthCommStatus.OK;
            }

            string logTag = nameof(ZoomCommunicator) + "." + nameof(GetMeetings);

            using HttpRequestMessage request = new(HttpMethod.Get, MeetingsUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", OAuthData.AccessToken);

            HttpResponseMessage response;
            string responseContent;
            try
            {
                // The HTTP call itself ignores cancelToken, which is only checked between steps.
                response = CommClient.SendAsync(request, CancellationToken.None).Result;
                responseContent = response.Content.ReadAsStringAsync(CancellationToken.None).Result;
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{logTag}: Failed to communicate with API");

                return OAuthCommStatus.CommunicationFailed;
            }

            m_logger.Info($"{logTag}: API call {MeetingsUrl} completed with status {response.StatusCode}");

            // Full-body logging is switched on or off by LoggingSettings.
            if (Properties.LoggingSettings.Default.LogReceivedMeetingsData)
            {
                if (!string.IsNullOrEmpty(responseContent))
                {
                    m_logger.Info($"{logTag}: Received data" + Environment.NewLine + responseContent);
                }
                else
                {
                    m_logger.Info($"{logTag}: No data received");
                }
            }

            if (cancelToken.IsCancellationRequested)
            {
                return OAuthCommStatus.OK;
            }

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // A body without a meetings array falls through to OK with empty lists.
                    if ((JsonNode.Parse(responseContent)!.AsObject()["meetings"] is JsonArray jsonMeetings))
                    {
                        foreach (JsonNode jsonMeeting in jsonMeetings)
                        {
                            JsonObject currentMeeting = jsonMeeting!.AsObject();

                            DateTime startDate;
                            DateTime endDate;

                            // DateTime.Parse turns a trailing-Z UTC time into local time, which
                            // matches the DateTime.Now comparison below. The end is the start plus
                            // duration minutes, 30 if missing: a start of 10:00 with duration 45
                            // ends at 10:45.
                            if (currentMeeting.ContainsKey("start_time"))
                            {
                                startDate = DateTime.Parse(currentMeeting["start_time"]!.ToString());

                                int duration = currentMeeting.ContainsKey("duration") ? int.Parse(currentMeeting["duration"].ToString()) : 30;
                                endDate = startDate.AddMinutes(duration);
                            }
                            else
                            {
                                // With no start_time both dates are MinValue, and further down
                                // this sends the meeting to recurringMeetings.
                                startDate = DateTime.MinValue;
                                endDate = DateTime.MinValue;
                            }

                            // Entries missing topic, id or join_url are skipped without a log
                            // line.
                            if (currentMeeting.ContainsKey("topic") && currentMeeting.ContainsKey("id") && currentMeeting.ContainsKey("join_url"))
                            {
                                Meeting newMeeting = new(
                                    currentMeeting["topic"].ToString(),
                                    startDate,
                                    endDate,
                                    currentMeeting["id"].ToString(),
                                    false,
                                    currentMeeting["join_url"].ToString(),
                                    string.Empty);

                                // Only meetings whose StartUrl is non-empty are kept.
                                if (!string.IsNullOrEmpty(newMeeting.StartUrl))
                                {
                                    if (newMeeting.StartDate == DateTime.MinValue)
                                    {
                                        recurringMeetings!.Add(newMeeting);
                                    }
                                    else
                                    {
                                        // A meeting that is still running is kept: starting at
                                        // 10:00 for 30 minutes, it is added at 10:20 and dropped
                                        // at 10:31.
                                        if (DateTime.Now < newMeeting.EndDate)   // meeting should be added aslong as its end hasn't passed
                                        {
                                            meetings!.Add(newMeeting);

                                            // Only timed meetings count toward the cap, recurring
                                            // ones do not; a maxEventCount of 0 or less still
                                            // admits one meeting before the loop breaks.
                                            if (meetings.Count >= maxEventCount)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            if (cancelToken.IsCancellationRequested)
                            {
                                return OAuthCommStatus.OK;
                            }
                        }

                        // Only logging: with at least 10 meetings but fewer than maxEventCount,
                        // neither line is written.
                        if (meetings.Count >= maxEventCount)
                        {
                            m_logger.Info($"{logTag}: Found requested amount of meetings");
                        }
                        else if (meetings.Count < 10)
                        {
                            m_logger.Info($"{logTag}: No more meetings");
                        }
                    }
                }
                catch (Exception)
                {
                    m_logger.Error($"{logTag}: Failed to parse received Zoom meetings: " + responseContent);

                    return OAuthCommStatus.Failed;
                }
            }
            else
            {
                try
                {
                    // Here the code and message are looked for inside an "error" object, unlike
                    // the top-level lookup in UpdateUserInfo; anything else is logged raw.
                    if (JsonNode.Parse(responseContent)!.AsObject()["error"] is JsonObject errorContent &&
                        errorContent.ContainsKey("code") && errorContent.ContainsKey("message"))
                    {
                        m_logger.Error($"{logTag}: Retrieving Zoom meetings failed: {errorContent["code"]}, {errorContent["message"]}");
                    }
                    else
                    {
                        m_logger.Error($"{logTag}: Retrieving Zoom meetings failed: {responseContent}");
                    }
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, $"{logTag}: Retrieving Zoom meetings failed: {responseContent}");
                }

                // A 401 becomes NotAuthenticated and any other failure status becomes Failed.
                return response.StatusCode == HttpStatusCode.Unauthorized ? OAuthCommStatus.NotAuthenticated : OAuthCommStatus.Failed;
            }

            return OAuthCommStatus.OK;
        }
    }
    #endregion

    #region Overridable methods
    public override bool AreLoginCookiesFound(JsonObject cookiesJson)
    {
        // Login counts as found if any entry in the cookies array has one of these two names; a
        // missing array gives false, and an entry without a name never matches.
        if (cookiesJson["cookies"] is JsonArray jsonCookies)
        {
            return jsonCookies.Any(c =>
            {
                string name = c?["name"]?.ToString()!;

                return name == "_zm_login_acctype" || name == "_zm_everlogin_type";
            });
        }

        return false;
    }

    public override void SaveCookies(JsonObject cookies, DateTime expirationDate)
    {
        lock (SettingsLock)
        {
            // Logs the old expiry, read from settings, before it is overwritten.
            m_logger.Info($"{nameof(ZoomCommunicator)}.{nameof(SaveCookies)}: Updated cookies ({CookiesExpirationDate} -> {expirationDate})");

            // A null cookies object clears the stored value; otherwise the JSON text is encrypted
            // before it is stored.
            Properties.Settings.Default.ZoomCookies = cookies != null ? CryptoService.Encrypt(cookies.ToString()) : string.Empty;
            Properties.Settings.Default.ZoomCookiesExpirationDate = expirationDate;
            // Writes the settings at once, so the new cookies persist across restarts.
            Properties.Settings.Default.Save();
        }
    }
    #endregion

    #region Methods
    public OAuthCommStatus GetInvitationLink(string meetingID, out string invitationLink)
    {
        lock (ApiLock)
        {
            invitationLink = string.Empty;

            OAuthCommStatus status = EnsureLoggedIn();
            if (status != OAuthCommStatus.OK)
            {
                return status;
            }

            string logTag = nameof(ZoomCommunicator) + "." + nameof(GetInvitationLink);

            string responseContent;

            // meetingID is inserted into the path exactly as given.
            string requestUri = UriHelper.BuildUri($"https://api.zoom.us/v2/meetings/{meetingID}/invitation", [], -1);

            using HttpRequestMessage request = new(HttpMethod.Get, requestUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", OAuthData.AccessToken);

            try
            {
                HttpResponseMessage response = CommClient.SendAsync(request).Result;
                responseContent = response.Content.ReadAsStringAsync().Result;

                // Unlike the other calls, this one does not log the error body.
                if (!response.IsSuccessStatusCode)
                {
                    m_logger.Error($"{logTag}: Failed to get Invitation Link");

                    return OAuthCommStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{logTag}: Failed to communicate with API");

                return OAuthCommStatus.CommunicationFailed;
            }

            // A missing invitation field yields null rather than an empty string.
            invitationLink = JsonNode.Parse(responseContent)?["invitation"]?.ToString();

            return OAuthCommStatus.OK;
        }
    }

    /// <summary>
    /// Groups digits by size: below 10^9 as 3-3-3, below 10^10 as 3-3-4, below 10^11 as 3-4-4, and
    /// larger numbers unformatted. For example, 1234567890 becomes "123 456 7890".
    /// </summary>
    public static string GetFormattedPersonalMeetingId(long personalMeetingId)
    {
        string format;
        if (personalMeetingId < (long)Math.Pow(10, 9))
        {
            format = "{0:### ### ###}";
        }
        else if (personalMeetingId < (long)Math.Pow(10, 10))
        {
            format = "{0:### ### ####}";
        }
        else if (personalMeetingId < (long)Math.Pow(10, 11))
        {
            format = "{0:### #### ####}";
        }
        else
        {
            format = "{0}";
        }

        return string.Format(format, personalMeetingId);
    }
    #endregion
}
