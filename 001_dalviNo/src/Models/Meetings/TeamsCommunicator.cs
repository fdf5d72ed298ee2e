/*
 * Fetches the signed-in user's calendar events from Microsoft Graph over OAuth and turns those
 * carrying an online meeting link into Meeting objects; a companion class keeps the tokens
 * encrypted in application settings. Authenticate builds the token form for either a code exchange
 * or a refresh, and ValidateTokenData checks the result and records whether only the calendar
 * scopes were granted. That flag later makes UpdateUserInfo choose between a /me request and the
 * token's name claim. GetMeetings pages through calendarView under ApiLock and creates a WebView2
 * on the UI thread. When an event body holds only ordinary links, it navigates them so the
 * navigation handlers can report, through m_originalUrl and m_loadingCompleted, the meeting URL
 * they lead to; the browser is disposed in a finally block.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NLog;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Properties;
using dalviNo.Services;

namespace dalviNo.Models.Meetings
{
	/// <summary>
	/// Endpoints and the client ID come from the overrides below; login state, ApiLock,
	/// SettingsLock, CommClient and the meeting URL check come from OAuthCommunicatorBase.
	/// </summary>
	public class TeamsCommunicator : OAuthCommunicatorBase
	{
		// == Authorization: https://learn.microsoft.com/de-de/entra/identity-platform/v2-oauth2-auth-code-flow
		// Teams API: https://learn.microsoft.com/en-us/graph/teams-concept-overview
		// Get Meetings url: Following: https://learn.microsoft.com/en-us/graph/api/user-list-calendarview?view=graph-rest-1.0&tabs=http
		// Or following: https://learn.microsoft.com/en-us/graph/api/calendar-list-events?view=graph-rest-1.0&tabs=http#example-2-retrieve-the-next-instance-of-a-recurring-event
		// Extended permissions: Calendar.Read
		// 
		// == Post Teams Meetings without Azure: https://learn.microsoft.com/en-us/graph/api/application-post-onlinemeetings?view=graph-rest-1.0&tabs=http

		// Requested permissions from AUTH dialog
		private readonly string[] RequestedScopes = [ "profile", "openid", "email", "https://graph.microsoft.com/Calendars.Read", "https://graph.microsoft.com/User.Read" ];
		/// <summary>
		/// Sent as the scope field of every token request; offline_access makes the token endpoint
		/// return a refresh token, which ValidateTokenData requires to be non-empty.
		/// </summary>
		public const string REQUESTED_PERMISSIONS = "offline_access https://graph.microsoft.com/Calendars.Read https://graph.microsoft.com/User.Read";

		// Teams central API URLs
		private readonly string UserUrl = "https://graph.microsoft.com/v1.0/me";

		// AZURE APP client ID
		public override string ClientId => "00000000-0000-0000-0000-000000000000";

		// AZURE Redirect URI to vSolution OAuth Success Event
		public override string OAuthSuccessEndpoint => "vapp://auth";

		// AZURE APP token URL
		public override string TokenUrl => "https://login.microsoftonline.com/common/oauth2/v2.0/token";

		// API to retrieve meeting
		public override string MeetingsUrl => "https://graph.microsoft.com/v1.0/me/calendarView";

		// NLog Logger
		private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

		// Valid meeting URLs to check for
		public override string[] ValidMeetingUrls => [ "microsoft.com/l/meetup-join/", "live.com/meet/" ];

		/// <summary>
		/// Token state lives in TeamsOAuthData, whose properties read and write the shared
		/// Settings, so every instance of this class sees the same tokens.
		/// </summary>
		private readonly OAuthDataBase m_oAuthData = new TeamsOAuthData();
		public override OAuthDataBase OAuthData => m_oAuthData;

		// Store retrieved cloud username
		private string? m_userInfo = null;
		/// <summary>
		/// Null until the background UpdateUserInfo from the constructor runs; it then holds "?"
		/// until a name is found, and stays "?" on failure.
		/// </summary>
		public override string UserInfo => m_userInfo;

		/// <summary>
		/// Stored cookies are read from settings and passed through the base helper on every
		/// access, not cached here.
		/// </summary>
		public override string Cookies => ValidateEncryptedCookiesSetting(Settings.Default.TeamsCookies);
		public override DateTime CookiesExpirationDate => Settings.Default.TeamsCookiesExpirationDate;

		// Browser stuff
		private string? m_originalUrl = string.Empty;
		/// <summary>
		/// Both browser fields are written by the navigation handlers on the UI thread and polled
		/// by GetMeetings on its own thread; GetMeetings resets them before each navigation.
		/// </summary>
		private bool m_loadingCompleted = false;

		public TeamsCommunicator()
		{
			// Runs on the thread pool so construction does not block on login or HTTP; the
			// returned status is discarded.
			Task.Run(UpdateUserInfo);
		}

		/// <summary>
		/// The grant type depends only on whether a refresh token is stored: with one, oAuthCode is
		/// ignored and a refresh is requested; without one, oAuthCode is exchanged. The scope
		/// string is sent in both cases.
		/// </summary>
		public override OAuthCommStatus Authenticate(string oAuthCode)
		{
			List<KeyValuePair<string, string>> oAuthContent =
			[
				new("client_id", ClientId),
				new("redirect_uri", OAuthSuccessEndpoint),
				new("scope", REQUESTED_PERMISSIONS)
			];

			// Pending refresh?
			if (string.IsNullOrEmpty(OAuthData.RefreshToken))
			{
				oAuthContent.Add(new("grant_type", "authorization_code"));
				oAuthContent.Add(new("code", oAuthCode));
			}
			else
			{
				oAuthContent.Add(new("grant_type", "refresh_token"));
				oAuthContent.Add(new("refresh_token", OAuthData.RefreshToken));
				// == AZURE NOTE: Pending refresh apparently always got an access_token with the "old" scopes, despite we requested more... Adding "scopes" during refresh does trick, but results in weird error message: => Check expected scopes now without!
			}

			// The base overload performs the token request with this form and later calls
			// ValidateTokenData.
			return Authenticate(oAuthContent);
		}

		/// <summary>
		/// A full match of all five requested scopes clears the old/private flag; otherwise the
		/// check is retried with entries 3 and 4 only (Calendars.Read and User.Read). For example,
		/// a scope string with just those two Graph scopes fails the first check, passes the second
		/// and sets the flag to true.
		/// </summary>
		protected override bool ValidateTokenData(string accessToken, string accessTokenScope, string refreshToken, DateTime accessTokenExpirationDate)
		{
			// --- Check if expected scopes match
			bool scopesMatch = ValidateAccessTokenScopes(RequestedScopes, accessTokenScope);

			// --- Scopes failed?
			if (!scopesMatch)
			{
				// For private accounts it seems to have no valid user scopes => Try at least calendar access
				scopesMatch = ValidateAccessTokenScopes([RequestedScopes[3], RequestedScopes[4]], accessTokenScope);

				// Flag setting for old/private account?
				bool isOldOrPrivateAccount = scopesMatch; // -> Scopes failed but calendar access granted?
				// The setting is written and saved only when the value changes; if both checks
				// fail it is set to false and the token is rejected below.
				if (isOldOrPrivateAccount != Settings.Default.TeamsOldOrPrivateAccount)
				{
					// Save flag setting for old/private account!
					Settings.Default.TeamsOldOrPrivateAccount = isOldOrPrivateAccount;
					Settings.Default.Save();
				}
			}
			else // Reset flag setting which may not be valid anymore since user may have switched the account!?
			{
				// A later full match means the account no longer needs the /me path, so a stale
				// true flag is cleared.
				if (Settings.Default.TeamsOldOrPrivateAccount)
				{
					Settings.Default.TeamsOldOrPrivateAccount = false;
					Settings.Default.Save();
				}
			}

			// All four conditions are required; DateTime.MinValue means no expiry was parsed from
			// the token response.
			return !string.IsNullOrEmpty(accessToken)
				&& scopesMatch
				&& !string.IsNullOrEmpty(refreshToken)
				&& accessTokenExpirationDate != DateTime.MinValue;
		}

		/// <summary>
		/// Holds ApiLock so it cannot interleave with GetMeetings; m_userInfo is reset to "?" first
		/// so a failed lookup never leaves a previous account's name.
		/// </summary>
		public override OAuthCommStatus UpdateUserInfo()
		{
			lock (ApiLock)
			{
				m_userInfo = "?";

				// Ensure to be logged in
				OAuthCommStatus loginRes = EnsureLoggedIn();
				if (loginRes != OAuthCommStatus.OK)
					return loginRes;

				string locFunctionName = $"{"TeamsCommunicator"}.{"UpdateUserInfo"}";

				// Private accounts do not support '/me' API working with Graph API
				if (Settings.Default.TeamsOldOrPrivateAccount)
				{
					// Flagged accounts get their name from the Graph /me response instead of the
					// token.
					try
					{
						// Create request message with auth header
						using (HttpRequestMessage reqMsg = new(HttpMethod.Get, UserUrl))
						{
							reqMsg.Headers.Authorization = new("Bearer", OAuthData.AccessToken);
							HttpResponseMessage respMsg;
							string outputString;
							try
							{
								// Send API request to authenticate
								respMsg = CommClient.SendAsync(reqMsg).Result;
								// .Result blocks this thread until the send and read finish; any
								// exception from either ends in CommunicationFailed.
								outputString = respMsg.Content.ReadAsStringAsync().Result;
							}
							catch (Exception exc)
							{
								m_logger.Error(exc, locFunctionName + ": Failed to communicate with API");
								return OAuthCommStatus.CommunicationFailed;
							}
							// Not done yet?
							if (respMsg.IsSuccessStatusCode)
							{
								try
								{
									JsonObject respObj = JsonNode.Parse(outputString)!.AsObject();
									if (respObj.ContainsKey("displayName"))
									{
										m_userInfo = (string)respObj["displayName"]!;
									}
									// OK is returned even when displayName is absent, in which
									// case UserInfo stays "?".
									return OAuthCommStatus.OK;
								}
								catch (Exception exc)
								{
									// A parse failure only logs and falls through to the Failed
									// return at the end.
									m_logger.Error(exc, locFunctionName + ": Failed to parse user data: " + outputString);
								}
							}
							else
							{
								try
								{
									JsonObject respObj = JsonNode.Parse(outputString)!.AsObject();
									if (respObj.ContainsKey("error"))
									{
										// Each optional field adds a suffix only when present; a
										// body of {"error":"invalid_token","trace_id":"t1"} logs
										// "invalid_token, TraceID: t1".
										string descr = respObj.ContainsKey("error_description") ? $": {respObj["error_description"]}" : string.Empty;
										string time = respObj.ContainsKey("timestamp") ? $", Timestamp: {respObj["timestamp"]}" : string.Empty;
										string uri = respObj.ContainsKey("error_uri") ? $", URI: {respObj["error_uri"]}" : string.Empty;
										string trace = respObj.ContainsKey("trace_id") ? $", TraceID: {respObj["trace_id"]}" : string.Empty;
										string correlation = respObj.ContainsKey("correlation_id") ? $", CorrelationID: {respObj["correlation_id"]}" : string.Empty;
										m_logger.Error($"{locFunctionName}: Failed to parse user data: {respObj["error"]}{descr}{time}{uri}{trace}{correlation}");
									}
									else
									{
										m_logger.Error(locFunctionName + ": Failed to parse user data: " + outputString);
									}
								}
								catch (Exception exc)
								{
									m_logger.Error(exc, locFunctionName + ": Failed to parse user data: " + outputString);
								}
							}
						}
					}
					catch (Exception exc)
					{
						m_logger.Error(exc, locFunctionName + ": Failed to get user data");
					}
				}
				else
				{
					// Parse access token as JWT to check payload
					try
					{
						// ReadJwtToken only decodes the token's payload without validation; a
						// token that is not a JWT throws and ends in Failed.
						var handler = new JwtSecurityTokenHandler();
						var token = handler.ReadJwtToken(OAuthData.AccessToken);
						if (token != null)
						{
							var nameClaim = token.Claims.FirstOrDefault(claim => claim.Type.Equals("name"));
							if (nameClaim != null)
							{
								m_userInfo = nameClaim.Value;
								return OAuthCommStatus.OK;
							}
						}
					}
					catch(Exception exc)
					{
						m_logger.Error(exc, locFunctionName + ": Failed to decode access token");
					}
				}
				// Reached by every path that did not return earlier, including non-success HTTP
				// statuses and a missing name claim.
				return OAuthCommStatus.Failed;
			}
		}

		/// <summary>
		/// Both out lists are set to empty before anything else, so callers never get null.
		/// Cancellation returns OK with whatever meetings were already collected.
		/// </summary>
		public override OAuthCommStatus GetMeetings(DateTime from, DateTime to, int maxEventCount, out List<Meeting>? meetings, out List<Meeting>? recurringMeetings, CancellationToken cancelToken)
		{
			lock (ApiLock)
			{
				// Default: No meetings
				meetings = [];
				recurringMeetings = [];

				// Ensure to be logged in
				OAuthCommStatus loginRes = EnsureLoggedIn();
				if (loginRes != OAuthCommStatus.OK)
					return loginRes;

				if (cancelToken.IsCancellationRequested)
					return OAuthCommStatus.OK;

				string locFunctionName = $"{"TeamsCommunicator"}.{"GetMeetings"}";

				// Wait until initialized
				int waitedTime = 0;
				int waitMaxTime = 5000;
				// WebView2 is a WPF control, so it is created through the dispatcher; Invoke hands
				// back the Task once InitializeWebView2 reaches its first await, and this thread
				// polls it in 100 ms steps for at most 5000 ms.
				Task<bool>? task = Application.Current?.Dispatcher.Invoke(InitializeWebView2);
				do
				{
					Thread.Sleep(100);
					waitedTime += 100;
				}
				while (!task!.IsCompleted && waitedTime < waitMaxTime);
				// The short-circuit order means task.Result is read only after a completed,
				// non-faulted, non-canceled task; reaching 5000 ms counts as a timeout.
				if (waitedTime >= waitMaxTime || task.IsFaulted || task.IsCanceled || !task.Result)
				{
					m_logger.Error($"{locFunctionName}: Initializing WebView2 failed ({(waitedTime >= waitMaxTime ? "Timeout" : task.IsFaulted ? "Faulted" : task.IsCanceled ? "Canceled" : "Failed")})");
					return OAuthCommStatus.Failed;
				}
				try
				{
					// The "u" pattern writes the value as-is as "yyyy-MM-dd HH:mm:ssZ", and
					// replacing the space yields the "yyyy-MM-ddTHH:mm:ssZ" form placed in the
					// query.
					List<KeyValuePair<string, string>> apiContent =
					[
						new("startDateTime", from.ToString("u").Replace(" ", "T")),
						new("endDateTime", to.ToString("u").Replace(" ", "T")),
						new("$orderBy", "start/dateTime"),
						new("$filter", "isCancelled eq false"),
						new("$top", $"{MAX_EVENTS_TOP_COUNT}"),
					];
					// skip is the $skip offset of the current page and meetingCount the number of
					// items read on it; the loop stops after 100 pages at most.
					int skip = 0;
					int meetingCount = 0;
					string uri;
					for (int i = 0; i < 100; ++i)
					{
						if (cancelToken.IsCancellationRequested)
							return OAuthCommStatus.OK;

						// The previous page's $skip is removed so each URI carries exactly one.
						apiContent.RemoveAll(kv => kv.Key == "$skip");
						apiContent.Add(new("$skip", $"{skip}"));

						uri = UriHelper.BuildUri(MeetingsUrl, apiContent);

						// Create request message with auth header
						using (HttpRequestMessage reqMsg = new(HttpMethod.Get, uri))
						{
							reqMsg.Headers.Authorization = new("Bearer", OAuthData.AccessToken);
							HttpResponseMessage respMsg;
							string outputString;
							try
							{
								// Send API request to authenticate
								respMsg = CommClient.SendAsync(reqMsg, CancellationToken.None).Result;
								// CancellationToken.None lets a started request finish;
								// cancellation is checked right after the response is read.
								outputString = respMsg.Content.ReadAsStringAsync(CancellationToken.None).Result;
							}
							catch (Exception exc)
							{
								m_logger.Error(exc, locFunctionName + ": Failed to communicate with API");
								return OAuthCommStatus.CommunicationFailed;
							}
							m_logger.Info($"{locFunctionName}: API call {uri} completed with status {respMsg.StatusCode}");
							if (LoggingSettings.Default.LogReceivedMeetingsData)
							{
								if (string.IsNullOrEmpty(outputString))
									m_logger.Info($"{locFunctionName}: No data received");
								else
									m_logger.Info($"{locFunctionName}: Received data{Environment.NewLine}{outputString}");
							}
							// Checked after logging so the received data is still recorded before
							// a cancelled call returns.
							if (cancelToken.IsCancellationRequested)
								return OAuthCommStatus.OK;

							if (respMsg.IsSuccessStatusCode)
							{
								try
								{
									// Only a "value" array is processed; its items are counted and
									// converted in order.
									if (JsonNode.Parse(outputString)!.AsObject()["value"] is JsonArray array)
									{
										foreach (JsonNode item in array)
										{
											// Every item is counted, including ones later skipped,
											// so the count reflects the page size for the
											// last-page test.
											++meetingCount;
											JsonObject? eventItem = item.AsObject();

											JsonObject? startObj = eventItem["start"]?.AsObject();
											JsonObject? endObj = eventItem["end"]?.AsObject();
											// Check for required entries
											if (startObj != null && startObj.ContainsKey("dateTime") && endObj != null && endObj.ContainsKey("dateTime")
												&& eventItem.ContainsKey("subject") && eventItem.ContainsKey("isAllDay"))
											{
												// A Meeting is built only when start and end
												// dateTime, subject and isAllDay are all present;
												// other events are skipped silently.
												Meeting meeting = new(
													eventItem["subject"]!.ToString(),
													DateTime.Parse(startObj["dateTime"]!.ToString()),
													DateTime.Parse(endObj["dateTime"]!.ToString()),
													string.Empty,	// ID could be used for optional Post API
													bool.Parse(eventItem["isAllDay"]!.ToString()),
													string.Empty,	// Organizer
													string.Empty	// Location
													);

												// Ready for direct join of current meeting?
												JsonObject? onlineMeetingObj = eventItem["onlineMeeting"]?.AsObject();
												// An onlineMeeting.joinUrl takes priority; when
												// present the body is not searched, even if the URL
												// fails the validity check.
												if (onlineMeetingObj != null && onlineMeetingObj.ContainsKey("joinUrl"))
												{
													string url = onlineMeetingObj["joinUrl"]!.ToString();
													if (CheckForValidMeetingURL(url))
													{
														// Store online meeting URL
														meeting.StartUrl = meeting.JoinUrl = url;
													}
												}
												else
												{
													// Parse body (content) string for online meeting URL
													string? body = eventItem["body"]?.AsObject()?["content"]?.ToString();
													if (!string.IsNullOrEmpty(body))
													{
														// The first URL in the body that passes
														// CheckForValidMeetingURL becomes both start and
														// join URL.
														MatchCollection urlMatches = RegexHelper.GetAllURLs(body);
														if (urlMatches.Count > 0)
														{
															foreach (Match url in urlMatches)
															{
																if (CheckForValidMeetingURL(url.Value))
																{
																	// Store online meeting URL
																	meeting.StartUrl = meeting.JoinUrl = url.Value;
																	break;
																}

																if (cancelToken.IsCancellationRequested)
																	return OAuthCommStatus.OK;
															}

															// Try if obfuscated URL exists even if another valid one was found
															if (Settings.Default.TeamsSearchForMeetingURLs
																&& string.IsNullOrEmpty(meeting.StartUrl))
															{
																// Second pass: each http/https link in the body is
																// opened in the hidden WebView2 to see which meeting
																// URL it leads to.
																foreach (Match url in urlMatches)
																{
																	if (Uri.TryCreate(url.Value, UriKind.Absolute, out Uri? uriResult)
																		&& (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
																	{
																		// Wait until finished
																		m_loadingCompleted = false;
																		m_originalUrl = string.Empty;
																		// Both fields were just reset, so values left from
																		// the previous link cannot end the wait; the
																		// handlers set them once this navigation starts
																		// toward a valid meeting URL or completes.
																		Application.Current?.Dispatcher.Invoke(() => CheckForObfuscatedURL(url.Value));
																		waitedTime = 0;
																		// Each link gets its own 5000 ms budget, reusing
																		// waitedTime.
																		while (!m_loadingCompleted && waitedTime < waitMaxTime && !cancelToken.IsCancellationRequested)
																		{
																			Thread.Sleep(100);
																			waitedTime += 100;
																		}

																		// Navigated?
																		if (!string.IsNullOrEmpty(m_originalUrl))
																		{
																			// Store original URL after de-obfuscation from URL navigation
																			meeting.StartUrl = meeting.JoinUrl = m_originalUrl;
																			// The first link whose navigation reached a valid
																			// meeting URL wins, and the rest are not opened.
																			break;
																		}
																	}

																	if (cancelToken.IsCancellationRequested)
																		return OAuthCommStatus.OK;
																}
															}
														}
													}
												}

												// Found meeting to join?
												if (!string.IsNullOrEmpty(meeting.StartUrl))
												{
													// Date/time valid?
													if (DateTime.Now < meeting.EndDate)
													{
														// Add valid meeting
														meetings.Add(meeting);

														// Full meeting amount now?
														if (meetings.Count >= maxEventCount)
															break;
													}
												}
											}

											if (cancelToken.IsCancellationRequested)
												return OAuthCommStatus.OK;
										}

										// Found enough valid meetings now?
										if (meetings.Count >= maxEventCount)
										{
											// Reaching maxEventCount inside the item loop only
											// left that loop, so this check also ends paging.
											m_logger.Info($"{locFunctionName}: Found requested amount of meetings");
											break;
										}
										// Last page reached?
										else if (meetingCount < MAX_EVENTS_TOP_COUNT)
										{
											// A page shorter than the requested size is the last
											// one; with a size of 10, a page of 7 events stops
											// paging, while a full page of 10 moves $skip from 0
											// to 10.
											m_logger.Info($"{locFunctionName}: No more meetings");
											break;
										}

										// Next page
										skip += MAX_EVENTS_TOP_COUNT;
										// Reset so the next page's count starts from zero.
										meetingCount = 0;
									}
								}
								catch (Exception exc)
								{
									// One malformed item fails the whole call, though meetings
									// already added stay in the out list.
									m_logger.Error(exc, $"{locFunctionName}: Parsing Teams meetings failed: {outputString}");
									return OAuthCommStatus.Failed;
								}
							}
							else
							{
								try
								{
									// Graph error bodies nest code and message under "error"; any
									// other body is logged raw.
									if (JsonNode.Parse(outputString)!.AsObject()["error"] is JsonObject error
										&& error.ContainsKey("code")
										&& error.ContainsKey("message"))
									{
										m_logger.Error($"{locFunctionName}({respMsg.StatusCode}): Retrieving Teams meetings failed: {error["code"]}, {error["message"]}");
									}
									else
									{
										m_logger.Error($"{locFunctionName}({respMsg.StatusCode}): Retrieving Teams meetings failed: {outputString}");
									}
								}
								catch (Exception exc)
								{
									m_logger.Error(exc, $"{locFunctionName}({respMsg.StatusCode}): Retrieving Teams meetings failed: {outputString}");
								}
								// HTTP 401 maps to AuthExpired and every other non-success status
								// to Failed.
								return respMsg.StatusCode == System.Net.HttpStatusCode.Unauthorized ? OAuthCommStatus.AuthExpired : OAuthCommStatus.Failed;
							}
						}
					}
					// OK even if not all meetings could be found
					return OAuthCommStatus.OK;
				}
				// Ensure to dispose WebView2 at the end
				finally
				{
					// Runs on every return inside the try, including cancellation and errors;
					// Invoke returns once DisposeWebView2 reaches its first await.
					Application.Current?.Dispatcher.Invoke(DisposeWebView2);
				}
			}
		}

		/// <summary>
		/// True when the "cookies" array holds an ESTSAUTH or ESTSAUTHPERSISTENT entry; a missing
		/// array gives false, and null entries or names are tolerated.
		/// </summary>
		public override bool AreLoginCookiesFound(JsonObject cookiesJson)
		{
			if (cookiesJson["cookies"] is JsonArray cookies)
			{
				return cookies.Any(c =>
				{
					string? name = c?["name"]?.ToString();
					return name == "ESTSAUTH" || name == "ESTSAUTHPERSISTENT";
				});
			}
			else return false;
		}

		/// <summary>
		/// Under SettingsLock the cookie JSON is encrypted and saved together with its expiry; null
		/// stores an empty string.
		/// </summary>
		public override void SaveCookies(JsonObject? cookies, DateTime expirationDate)
		{
			lock (SettingsLock)
			{
				m_logger.Info($"{"TeamsCommunicator"}.{"SaveCookies"}: Updated cookies ({CookiesExpirationDate} -> {expirationDate})");
				Settings.Default.TeamsCookies = cookies != null ? CryptoService.Encrypt(cookies.ToString()) : string.Empty;
				Settings.Default.TeamsCookiesExpirationDate = expirationDate;
				Settings.Default.Save();
			}
		}

		/// <summary>
		/// The passed object is changed in place, and only the first DesiredAuth entry is removed
		/// before the base method handles the cookies.
		/// </summary>
		public override bool UpdateCookies(JsonObject? cookies, DateTime expirationDate)
		{
			// Remove DesiredAuth as it conflicts with browsing (caused issue: No access token in general)
			if (cookies != null)
			{
				if (cookies["cookies"] is JsonArray currCookies)
				{
					var auth = currCookies.FirstOrDefault(c => c?["name"]?.ToString() == "DesiredAuth");
					if (auth != null) currCookies.Remove(auth);
				}
			}

			// Default base method
			return base.UpdateCookies(cookies, expirationDate);
		}

		#region Browser stuff

		/// <summary>
		/// Must run on the UI thread. It returns true at once when the main window already has an
		/// initialized browser; otherwise it creates one with its own data folder, hooks the
		/// navigation handlers and stores it as MainWebView.
		/// </summary>
		private async Task<bool> InitializeWebView2()
		{
			if ((Application.Current?.MainWindow as MainWindow)?.MainWebView?.CoreWebView2 != null)
				return true;

			string locFunctionName = $"{"TeamsCommunicator"}.{"InitializeWebView2"}";

			try
			{
				WebView2 newBrowser = new();
				// Using separate temp folder for browser profile for being able to remove all cache later
				string dataDir = Path.Combine(App.AppTmpPath, "UserData_UrlCheck");
				// A null browser folder selects the installed WebView2 runtime, while dataDir
				// keeps this profile apart from any other.
				var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
				newBrowser.NavigationStarting += Browser_NavigationStarting;
				newBrowser.NavigationCompleted += Browser_NavigationCompleted;
				(Application.Current?.MainWindow as MainWindow)!.MainWebView = newBrowser;
				await (Application.Current?.MainWindow as MainWindow)!.MainWebView.EnsureCoreWebView2Async(env);
				(Application.Current?.MainWindow as MainWindow)!.MainWebView.CoreWebView2.PermissionRequested += Browser_PermissionRequested;

				// Done
				m_logger.Info(locFunctionName + ": Initialized");
				return true;
			}
			catch (Exception exc)
			{
				m_logger.Error(exc, locFunctionName + ": Initialize failed");
				// A partly created browser is torn down so the next call starts fresh.
				await DisposeWebView2();
				return false;
			}
		}

		// Reduce likeliness to be classified as "suspicious" browsing agent
		private void Browser_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
		{
			// Every permission request from a visited page is denied.
			e.State = CoreWebView2PermissionState.Deny;
		}

		/// <summary>
		/// NavigationStarting also fires for redirects, so a chain ending at a meeting URL is
		/// caught before that page loads and ends the wait early.
		/// </summary>
		private void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
		{
			// Check for valid target URL
			if (CheckForValidMeetingURL(e.Uri.ToString()))
			{
				// Store original URL with valid URL after navigation
				m_originalUrl = e.Uri.ToString();

				// Loading done
				m_loadingCompleted = true;
			}
		}

		/// <summary>
		/// Completion ends the wait even when no valid URL was seen; m_originalUrl then stays empty
		/// and GetMeetings moves to the next link.
		/// </summary>
		private void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// Loading done
			m_loadingCompleted = true;
		}

		/// <summary>
		/// Must run on the UI thread; a failed or skipped navigation only logs, so GetMeetings
		/// waits out its 5000 ms for that link.
		/// </summary>
		private void CheckForObfuscatedURL(string url)
		{
			// Browse to URL to get target
			string locFunctionName = $"{"TeamsCommunicator"}.{"CheckForObfuscatedURL"}({url})";
			if ((Application.Current?.MainWindow as MainWindow)?.MainWebView?.CoreWebView2 != null)
			{
				try
				{
					(Application.Current?.MainWindow as MainWindow)!.MainWebView.CoreWebView2.Navigate(url);
				}
				catch (Exception exc)
				{
					m_logger.Error(exc, locFunctionName + ": Navigation failed -> Ignored");
				}
			}
			else
			{
				m_logger.Error(locFunctionName + ": WebView2 not set/initialized");
			}
		}

		/// <summary>
		/// Handlers are detached and profile data is cleared before disposal, and MainWebView is
		/// set to null so the next InitializeWebView2 builds a new browser; it returns true when
		/// there is nothing to dispose.
		/// </summary>
		public async Task<bool> DisposeWebView2()
		{
			if ((Application.Current?.MainWindow as MainWindow)?.MainWebView == null)
				return true;

			string locFunctionName = $"{"TeamsCommunicator"}.{"DisposeWebView2"}";

			try
			{
				(Application.Current?.MainWindow as MainWindow)!.MainWebView.NavigationStarting -= Browser_NavigationStarting;
				(Application.Current?.MainWindow as MainWindow)!.MainWebView.NavigationCompleted -= Browser_NavigationCompleted;
				// NOTE: ClearBrowsingDataAsync() would be the optimal solution, but seems not to work due to some operation is in progress ("ExceptionWhen operation is already in progress.")
				if ((Application.Current?.MainWindow as MainWindow)!.MainWebView.CoreWebView2 != null)
				{
					await (Application.Current?.MainWindow as MainWindow)!.MainWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
					(Application.Current?.MainWindow as MainWindow)!.MainWebView.CoreWebView2.PermissionRequested -= Browser_PermissionRequested;
				}

				(Application.Current?.MainWindow as MainWindow)!.MainWebView.Dispose();
				(Application.Current?.MainWindow as MainWindow)!.MainWebView = null;

				m_logger.Info(locFunctionName + ": Disposed");
				return true;
			}
			catch (Exception exc)
			{
				m_logger.Error(exc, locFunctionName + ": Dispose failed");
				return false;
			}
		}

		#endregion
	}

	/// <summary>
	/// Each property maps directly onto a Teams setting; strings are encrypted on write, empty
	/// values are stored as empty, and nothing here calls Save.
	/// </summary>
	public class TeamsOAuthData : OAuthDataBase
	{
		public override string AccessToken
		{
			get => ValidateEncryptedStringSetting(Settings.Default.TeamsAccessToken);
			protected set => Settings.Default.TeamsAccessToken = !string.IsNullOrEmpty(value) ? CryptoService.Encrypt(value) : string.Empty;
		}

		public override string AccessTokenScope
		{
			get => ValidateEncryptedStringSetting(Settings.Default.TeamsAccessTokenScope);
			protected set => Settings.Default.TeamsAccessTokenScope = !string.IsNullOrEmpty(value) ? CryptoService.Encrypt(value) : string.Empty;
		}

		public override DateTime AccessTokenExpirationDate
		{
			// The expiry is stored without encryption.
			get => Settings.Default.TeamsAccessTokenExpirationDate;
			protected set => Settings.Default.TeamsAccessTokenExpirationDate = value;
		}

		public override string RefreshToken
		{
			get => ValidateEncryptedStringSetting(Settings.Default.TeamsRefreshToken);
			protected set => Settings.Default.TeamsRefreshToken = !string.IsNullOrEmpty(value) ? CryptoService.Encrypt(value) : string.Empty;
		}
	}
}
