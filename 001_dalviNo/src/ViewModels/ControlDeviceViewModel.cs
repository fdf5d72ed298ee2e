/*
 * Shows a device's web page in an embedded WebView2 browser and tidies up the device session when
 * the view closes. On navigation it reads the device and mode flags from the navigation
 * parameters, subscribes to the close-app service, and builds the device URL, adding role and
 * access-token query parameters for Melnotro devices. It then probes HTTPS with a short HEAD
 * request and loads HTTPS or HTTP accordingly. On close in collaboration mode it reads values the
 * page stored in localStorage and sends them to the device: the access token, then cleanup and
 * disconnect actions for this client.
 */
using Microsoft.Web.WebView2.Core;
using NLog;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;
using dalviNo.ViewParameters;
using dalviNo.Views.Dialogs;


namespace dalviNo.ViewModels
{
	public class ControlDeviceViewModel : WebViewViewModelBase<ControlDeviceParameters>, IObserver
	{
		/// <summary>
		/// Subject whose notifications arrive in Update; attached when this view is navigated to
		/// and detached when it is left, so notifications stop once the view is gone.
		/// </summary>
		private readonly ICloseAppService m_closeAppService;
		private Device m_device;
		private bool m_isViewerMode;
		private bool m_isCollaborationMode;
		protected static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();


		public Device Device
		{
			get => m_device;
			set => SetProperty(ref m_device, value);
		}

		public bool IsViewerMode
		{
			get => m_isViewerMode;
			set => SetProperty(ref m_isViewerMode, value);
		}

		public bool IsCollaborationMode
		{
			get => m_isCollaborationMode;
			set => SetProperty(ref m_isCollaborationMode, value);
		}

		[Obsolete("Use only for DesignInstance", true)]
		public ControlDeviceViewModel() : base(null, null)
		{
			DesignerProperties.GetIsInDesignMode(new DependencyObject());
		}

		public ControlDeviceViewModel(IRegionManager regionManager, ITitleBarService titleBarService, ICloseAppService closeAppService) : base(regionManager, titleBarService)
		{
			m_closeAppService = closeAppService;
		}

		public override void OnNavigatedFrom(NavigationContext navigationContext)
		{
			m_closeAppService.Detach(this);
		}

		public override void OnNavigatedTo(NavigationContext navigationContext)
		{
			base.OnNavigatedTo(navigationContext);
			m_closeAppService.Attach(this);

			// If the parameters are missing or of another type, the previous Device and mode
			// values are kept.
			if (navigationContext.Parameters[""] is ControlDeviceParameters parameters)
			{
				Device = parameters.Device;
				IsViewerMode = parameters.IsViewerMode;
				IsCollaborationMode = parameters.IsCollaborationMode;
			}

			// Runs after the flags are set because the URL depends on IsViewerMode and
			// IsCollaborationMode.
			LoadDeviceWebpage();
		}

		protected async void LoadDeviceWebpage()
		{
			var httpUrl = $"http://{Device.Address}/";
			var httpsUrl = $"https://{Device.Address}/";
			if (Device.IsMelnotro)
			{
				var uriParameters = new List<KeyValuePair<string, string>>() { new("role", (IsViewerMode ? "viewer" : "control")) };
				// The token is only added for sole control; for example a token of 0x1A2B becomes
				// cat=00001A2B, since X8 pads to at least eight hex digits.
				if (!IsViewerMode && !IsCollaborationMode && Device.Connection.AccessToken != null)
				{
					uriParameters.Add(new("cat", Device.Connection.AccessToken.Token.ToString("X8")));
				}
				httpUrl = UriHelper.BuildUri($"http://{Device.Address}/", uriParameters);
				httpsUrl = UriHelper.BuildUri($"https://{Device.Address}/", uriParameters);
			}

			// HTTPS is tried first; any failure or non-success status falls back to the plain HTTP
			// URL.
			var isHttps = await CheckUrlAsync(httpsUrl);
			await CreateBrowserAndLoadUrlAsync(isHttps ? httpsUrl : httpUrl);
		}

		/// <summary>
		/// Checks if the URL can be loaded with https. Returns false if a non success status codes is returned or an exception occurs.
		/// </summary>
		private static async Task<bool> CheckUrlAsync(string url)
		{
			using var httpClientHandler = new HttpClientHandler() { ServerCertificateCustomValidationCallback = (httpRequestMessage, certificate, chain, sslPolicyErrors) => { return true; }, AllowAutoRedirect = false };
			// The 2.5 second timeout bounds how long loading waits on a device without an HTTPS
			// listener.
			using var httpClient = new HttpClient(httpClientHandler) { Timeout = new TimeSpan(0, 0, 0, 2, 500) };
			// A HEAD request checks reachability without downloading the page, and with redirects
			// disabled a 3xx answer counts as not successful.
			using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Head, url);
			try
			{
				using var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage);
				return (httpResponseMessage.IsSuccessStatusCode);
			}
			catch
			{
				return false;
			}
		}

		protected override void CloseHandlers()
		{
			// Both calls are async void, so each returns at its first await and base.CloseHandlers
			// can run before they finish.
			if (IsCollaborationMode)
			{
				SetAccessToken();
				CleanupCollaborationUser();
			}

			base.CloseHandlers();
		}


		protected async void SetAccessToken()
		{
			var locFunctionName = $"{nameof(ControlDeviceViewModel)}.{nameof(SetAccessToken)}";
			string? accessJsonStr = string.Empty;
			try
			{
				// ExecuteScriptAsync returns the script result JSON-encoded, so a string comes
				// back wrapped in quotes with inner quotes escaped.
				accessJsonStr = await WebView.ExecuteScriptAsync("String(JSON.parse(localStorage.getItem('melnotro.access')).value)");
				if (accessJsonStr != "null" && accessJsonStr != "undefined")
				{
					// Strips the outer quotes and the escape backslashes so the stored JSON can be
					// parsed, e.g. "{\"accessToken\":\"FF\"}" becomes {"accessToken":"FF"}.
					accessJsonStr = accessJsonStr[1..^1].Replace("\\", "");
					var nodeAccess = JsonNode.Parse(accessJsonStr)?["accessToken"];
					if (nodeAccess != null)
					{
						// The token is read as hex, matching the X8 format used for the cat
						// parameter; "FF" gives 255.
						var cbAccessToken = new CBAccessToken() { Token = Convert.ToUInt64(nodeAccess.ToString(), 16) };
						var results = Device.Commands.SetAccessToken(Device, cbAccessToken);
						if (results != CommResults.Success)
						{
							m_logger.Error($"{locFunctionName}: Failed to set access token {accessJsonStr} (Error: {Communicator.GetError(results)})");
						}
					}
					else
					{
						m_logger.Error(locFunctionName + ": Failed to find access token in JSON (" + accessJsonStr + ")");
					}
				}
			}
			catch (Exception ex)
			{
				m_logger.Error(ex, locFunctionName + ": Faild to set access token (" + accessJsonStr + ")");
			}
		}

		protected async void CleanupCollaborationUser()
		{
			var locFunctionName = $"{nameof(ControlDeviceViewModel)}.{nameof(CleanupCollaborationUser)}";
			if (WebView != null)
			{
				try
				{
					var clientIdStr = await WebView.ExecuteScriptAsync("String(JSON.parse(localStorage.getItem('melnotro.clientId')).value)");
					if (clientIdStr != "null" && clientIdStr != "undefined")
					{
						// Removes the JSON quotes around the returned string before parsing it as
						// the numeric user id.
						clientIdStr = clientIdStr.Replace("\"", "");
						if (ulong.TryParse(clientIdStr, out var userId))
						{
							//Release our content
							var results = Device.Commands.SendAnnotationWhiteboardAction(Device, 0xFF, AnnotationWhiteboardAction.CleanMyContent, userId);
							// Disconnect is only sent after this client's content was cleaned; if
							// cleaning fails the user stays connected and the error is logged.
							if (results == CommResults.Success)
							{
								//Disconnect our user
								results = Device.Commands.SendAnnotationWhiteboardAction(Device, 0xFF, AnnotationWhiteboardAction.DisconnectUser, userId);
								if (results != CommResults.Success)
								{
									m_logger.Error(locFunctionName + ": Failed to send annotation disconnect (Error: " + Communicator.GetError(results) + ")");
									return;
								}
							}
							else
							{
								m_logger.Error(locFunctionName + ": Failed to send annotation clean my content (Error: " + Communicator.GetError(results) + ")");
								return;
							}
						}
						else
						{
							m_logger.Error(locFunctionName + ": Failed to parse client ID " + clientIdStr);
						}
					}
				}
				catch (Exception ex)
				{
					m_logger.Error(ex, locFunctionName + ": Faild to cleanup collaboration user");
				}
			}
		}

		public void Update(ISubject sender)
		{
			// A close-app notification only triggers the whiteboard cleanup; the access token is
			// not sent from here.
			if (sender is ICloseAppService && IsCollaborationMode)
			{
				CleanupCollaborationUser();
			}
		}
	}
}
