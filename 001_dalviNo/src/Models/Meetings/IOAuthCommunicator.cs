/*
 * Declares an OAuth client for a meeting provider. It holds endpoint constants, token and user
 * data, and login cookies with their expiry, and it fetches meetings. Calls report an
 * OAuthCommStatus, and GetMeetings returns single and recurring meetings in separate out lists. A
 * settable CancellationTokenSource and the IsGetMeetingsRunning flag let other code track or
 * cancel a running fetch.
 */
using System.Text.Json.Nodes;

namespace dalviNo.Models.Meetings;
public interface IOAuthCommunicator
{
    // Constants
    public string ClientId { get; }
    public string OAuthSuccessEndpoint { get; }
    public string TokenUrl { get; }
    public string MeetingsUrl { get; }

    // Data
    public OAuthDataBase OAuthData { get; }
    public string UserInfo { get; }
    public string Cookies { get; }
    public DateTime CookiesExpirationDate { get; }

    // OAuth Status
    public bool IsLoggedInWithValidCookies { get; }    

    // Get Meetings
    public bool IsGetMeetingsRunning { get; set; } 
    public CancellationTokenSource GetMeetingsCTS { get; set; }

    // Functions
    public OAuthCommStatus Authenticate(string oAuthCode = "");
    public OAuthCommStatus UpdateUserInfo();
    public OAuthCommStatus GetMeetings(DateTime from, DateTime to, int maxEventCount, out List<Meeting> meetings, out List<Meeting> recurringMeetings, CancellationToken cancelToken);
    public bool AreLoginCookiesFound(JsonObject cookies);
    public bool UpdateCookies(JsonObject cookies, DateTime expirationDate);
    public void SaveCookies(JsonObject cookies, DateTime expirationDate);
    /// <summary>
    /// deleteCookies defaults to true.
    /// </summary>
    public void Logout(bool deleteCookies = true);
}
