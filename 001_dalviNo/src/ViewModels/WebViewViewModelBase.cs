/*
 * Base for view models that show a WebView2 browser in a region and temporarily take over the main
 * title bar. OnNavigatedTo reads parameters of type T under an empty key. If they carry a close
 * command, it saves the title bar state, enables its buttons, hides the center buttons, and
 * (outside the settings detail frame) shows a Close button and the settings button; Destroy
 * restores that state. Derived classes call CreateBrowserAndLoadUrlAsync, whose browser hooks its
 * navigation, popup, download and unload events once initialized. A spinner shows until a
 * navigation completes; on unload, handlers are removed, browsing data is cleared and the control
 * is disposed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using System.IO;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common;
using dalviNo.Interfaces;
using dalviNo.Models.Communication;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Base class for view models navigated to from a customized MainTitleBar
    /// </summary>
    public abstract class WebViewViewModelBase<T> : BindableBase, INavigationAware, IRegionMemberLifetime, IDestructible where T : ClosableViewParameters
    {
        /// <summary>
        /// Gets the web view
        /// </summary>
        public WebView2 WebView
        {
            get => m_oWebView;
            // A new control is assigned each time a browser is created, and the property is set to
            // null again after the control unloads.
            set => SetProperty(ref m_oWebView, value);
        }

        /// <summary>
        /// Gets the web view visibility
        /// </summary>
        public Visibility WebViewVisibility
        {
            get => m_eWebViewVisibility;
            set => SetProperty(ref m_eWebViewVisibility, value);
        }

        /// <summary>
        /// Gets the spinner visibility
        /// </summary>
        public Visibility SpinnerVisibility
        {
            get => m_eSpinnerVisibility;
            set => SetProperty(ref m_eSpinnerVisibility, value);
        }

        /// <summary>
        /// Gets the close view command
        /// </summary>
        public ICommand? CloseViewCommand
        {
            get => m_closeViewCommand;
            set => SetProperty(ref m_closeViewCommand, value);
        }

        /// <summary>
        /// Get the thickness of the resizing border
        /// </summary>
        public Thickness ResizeBorderThickness => new(SystemParameters.WindowResizeBorderThickness.Left, 0,
                                                                         SystemParameters.WindowResizeBorderThickness.Right,
                                                                                    SystemParameters.WindowResizeBorderThickness.Bottom);

        /// <inheritdoc />
        public bool KeepAlive => false;

        protected WebViewViewModelBase(IRegionManager regionManager, ITitleBarService titleBarService)
        {
            m_regionManager = regionManager;
            m_titleBarService = titleBarService;
            // The browser starts Hidden. The spinner field keeps its default, Visible (the enum's
            // zero value), so the spinner shows until SetWebViewVisibility makes the browser
            // visible.
            m_eWebViewVisibility = Visibility.Hidden;
        }

        #region Prism.Regions.IRegionNavigationAware Members

        /// <inheritdoc />
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets an existing instance in the region be reused for navigation.
            return true;
        }

        /// <inheritdoc />
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <inheritdoc />
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // View parameters are stored under an empty key. Any other type, or a missing value,
            // leaves the title bar untouched.
            if (navigationContext.Parameters[""] is T viewParameters)
            {
                CloseViewCommand = viewParameters.CloseCommand;

                if (CloseViewCommand is not null)
                {
                    // The current title bar flags are saved before they are changed, so Destroy
                    // can restore them exactly. Destroy restores them only when a close command
                    // was set here.
                    m_bPreviousAreButtonsEnabled = m_titleBarService.AreButtonsEnabled;
                    m_bPreviousShowCenterButtons = m_titleBarService.ShowCenterButtons;

                    m_titleBarService.AreButtonsEnabled = true;
                    m_titleBarService.ShowCenterButtons = false;

                    // When a region named SettingsDetailFrame exists, the right-hand buttons are
                    // left alone both here and in Destroy.
                    if (!m_regionManager.Regions.ContainsRegionWithName(RegionNames.SettingsDetailFrame))
                    {
                        // Rebuilds the right-hand buttons as Close followed by the shared settings
                        // button.
                        m_titleBarService.RightButtons.Clear();
                        m_titleBarService.RightButtons.Add(new()
                        {
                            Text = Properties.Resources.common__actions__close, Icon = Icons.icon_v3_close,
                            IconLocation = TextAlignment.Right, IconAlignment = TextAlignment.Right,
                            Margin = new(0, 0, 8, 0),
                            ClickCommand = new DelegateCommand(() =>
                            {
                                if (CloseViewCommand is not null)
                                {
                                    // OAuth web view parameters get a boxed false as the close
                                    // result, and all others get CommResults.NoError. The same
                                    // value is checked with CanExecute before it is passed to
                                    // Execute.
                                    var closeResult = ((viewParameters is OAuthWebViewParameters) ? (object)false : CommResults.NoError);
                                    if (CloseViewCommand is not null && CloseViewCommand.CanExecute(closeResult))
                                    {
                                        CloseViewCommand.Execute(closeResult);
                                    }
                                }
                            })
                        });
                        m_titleBarService.RightButtons.Add(MainWindow.SettingsButton);
                    }
                }
            }
        }

        #endregion

        #region Prism.Navigation.IDestructible Members

        /// <inheritdoc />
        public virtual void Destroy()
        {
            // Undoes the title bar changes only when OnNavigatedTo made them, which happens
            // exactly when a close command was provided.
            if (CloseViewCommand is not null)
            {
                if (!m_regionManager.Regions.ContainsRegionWithName(RegionNames.SettingsDetailFrame))
                {
                    m_titleBarService.RightButtons.Clear();
                    m_titleBarService.RightButtons.Add(MainWindow.SettingsButton);
                }
                m_titleBarService.AreButtonsEnabled = m_bPreviousAreButtonsEnabled;
                m_titleBarService.ShowCenterButtons = m_bPreviousShowCenterButtons;
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Each call creates a new WebView2 and replaces WebView. The initialization handler is
        /// attached before EnsureCoreWebView2Async, so it is in place when initialization
        /// completes.
        /// </summary>
        protected async Task<WebView2> CreateBrowserAndLoadUrlAsync(string url)
        {
            WebView = new();
            WebView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

            // Single sign-on with the OS primary account follows a user setting. A fixed argument
            // is also passed to the browser process.
            CoreWebView2EnvironmentOptions environmentOptions = new()
            {
                AllowSingleSignOnUsingOSPrimaryAccount = Settings.Default.WebView2AllowSSOUsingOSPrimaryAccount,
                AdditionalBrowserArguments = "--auth-server-whitelist=_"
            };

            // A null browser folder selects the installed WebView2 runtime. The user data folder
            // is a "UserData" subfolder of the app temp path, the same for every derived view.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.AppTmpPath, "UserData"), environmentOptions);
            await WebView.EnsureCoreWebView2Async(environment);
            // Pinch zoom, zoom controls and developer tools are turned off before the first
            // navigation.
            WebView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            WebView.CoreWebView2?.Navigate(url);

            return WebView;
        }

        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Events on CoreWebView2 can be hooked only here, because that object does not exist
            // before initialization completes.
            WebView.NavigationStarting += Browser_NavigationStarting;
            WebView.NavigationCompleted += Browser_NavigationCompleted;
            WebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            WebView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            WebView.Unloaded += Browser_Unloaded;
        }

        /// <summary>
        /// An empty hook for derived classes.
        /// </summary>
        protected virtual void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
        }

        protected virtual void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Any completed navigation, successful or not, shows the browser and hides the spinner
            // unless a derived class overrides this.
            SetWebViewVisibility(Visibility.Visible);
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled suppresses a popup window, and the target address loads
            // in this same view instead.
            e.Handled = true;
            WebView.CoreWebView2.Navigate(e.Uri);
        }

        private void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Downloads are cancelled, and the view steps back one history entry.
            e.Cancel = true;
            WebView.GoBack();
        }

        /// <summary>
        /// This is an async void event handler, so exceptions from the awaited clear are not
        /// observed by any caller.
        /// </summary>
        private async void Browser_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // First, remove handlers
            CloseHandlers();
            // Clears the profile's browsing data in the shared user data folder before the control
            // is disposed.
            await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
            WebView.Dispose();
            // The property is set to null after disposal. Its setter raises a change notification,
            // and CloseHandlers then skips its work.
            WebView = null!;
        }

        protected void SetWebViewVisibility(Visibility newValue)
        {
            // Only acts on a real change. The spinner always takes the opposite state: a Visible
            // browser collapses the spinner, and Hidden or Collapsed shows it.
            if (WebViewVisibility != newValue)
            {
                WebViewVisibility = newValue;
                SpinnerVisibility = newValue == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // Call CloseHandlers while cookies have not been deleted.
        protected virtual void CloseHandlers()
        {
            // After unload WebView is null, so repeated calls do nothing.
            if (WebView is not null)
            {
                WebView.CoreWebView2InitializationCompleted -= WebView_CoreWebView2InitializationCompleted;
                WebView.NavigationStarting -= Browser_NavigationStarting;
                WebView.NavigationCompleted -= Browser_NavigationCompleted;
                WebView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                WebView.CoreWebView2.DownloadStarting -= CoreWebView2_DownloadStarting;
                WebView.Unloaded -= Browser_Unloaded;
            }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Protected so derived login views can use region and title bar services directly.
        /// </summary>
        protected readonly IRegionManager m_regionManager;
        protected readonly ITitleBarService m_titleBarService;

        /// <summary>
        /// Title bar flags captured in OnNavigatedTo and restored in Destroy.
        /// </summary>
        private bool m_bPreviousShowCenterButtons;
        private bool m_bPreviousAreButtonsEnabled;

        private WebView2 m_oWebView = null!;
        private Visibility m_eWebViewVisibility;
        private Visibility m_eSpinnerVisibility;
        private ICommand? m_closeViewCommand;
        #endregion
    }
}
