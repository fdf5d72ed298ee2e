using Microsoft.Web.WebView2.Wpf;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using dalviNo.Common;
using dalviNo.Events;
using dalviNo.Extensions;
using dalviNo.Interfaces;
using dalviNo.Models.Controls;

namespace dalviNo
{
    /// <summary>
    /// The shell: title bar and client area regions, the toast area and the app's close protocol.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ICloseAppService m_closeAppService;
        private readonly ITitleBarService m_titleBarService;
        private readonly IMainWindowSizeMonitoringService m_sizeMonitoringService;
        private readonly IPowerModeMonitoringService m_powerModeMonitoringService;

        /// <summary>
        /// The title bar's right buttons. HomeViewModel takes search and add device out while a
        /// device is selected; the pages that clear the right buttons put the settings button back.
        /// </summary>
        public static LabelLabelItem SearchButton { get; private set; }
        public static LabelLabelItem AddDeviceButton { get; private set; }
        public static LabelLabelItem SettingsButton { get; private set; }

        /// <summary>
        /// The browser TeamsCommunicator sets up and works with; it is kept in a hidden host of this
        /// window, since a WebView2 finishes its initialisation only inside a window.
        /// </summary>
        public WebView2 MainWebView
        {
            get => MainWebViewHost.Content as WebView2;
            set => MainWebViewHost.Content = value;
        }

        public MainWindow(IEventAggregator eventAggregator, IDialogService dialogService, ICloseAppService closeAppService, ITitleBarService titleBarService,
            IMainWindowSizeMonitoringService sizeMonitoringService, IPowerModeMonitoringService powerModeMonitoringService)
        {
            InitializeComponent();

            m_closeAppService = closeAppService;
            m_titleBarService = titleBarService;
            m_sizeMonitoringService = sizeMonitoringService;
            m_powerModeMonitoringService = powerModeMonitoringService;

            // HomeViewModel answers the search and add device buttons through TitleBarEvent.
            SearchButton = new LabelLabelItem
            {
                Icon = Icons.icon_v3_search,
                Text = Properties.Resources.common__actions__search,
                ClickCommand = new DelegateCommand(() => eventAggregator.GetEvent<TitleBarEvent>().Publish(new TitleBarEventArgs(TitleBarSender.SearchButton, TitleBarAction.Clicked)))
            };
            AddDeviceButton = new LabelLabelItem
            {
                Icon = Icons.icon_v3_plus,
                Text = Properties.Resources.common__actions__add_device,
                ClickCommand = new DelegateCommand(() => eventAggregator.GetEvent<TitleBarEvent>().Publish(new TitleBarEventArgs(TitleBarSender.AddDeviceButton, TitleBarAction.Clicked)))
            };
            SettingsButton = new LabelLabelItem
            {
                Icon = Icons.icon_v3_settings,
                Text = Properties.Resources.common__titles__settings,
                ClickCommand = new DelegateCommand(dialogService.ShowSettings)
            };
        }

        /// <summary>
        /// The observers of the close service (home, device control, meeting room, stream player)
        /// are told of the close request. While one of them is still busy (a recording, a meeting to
        /// leave) the close is cancelled; that observer closes the window again when it is done.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            m_closeAppService.EventArgs = e;
            e.Cancel = m_closeAppService.IsAppBusy;
        }

        /// <summary>
        /// Windows sends its power broadcasts to this window's handle, which exists from here on.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            m_powerModeMonitoringService.Start(new WindowInteropHelper(this).Handle);
        }

        protected override void OnClosed(EventArgs e)
        {
            m_powerModeMonitoringService.Stop();
            base.OnClosed(e);
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            m_sizeMonitoringService.CurrentWidth = ActualWidth;
            m_sizeMonitoringService.CurrentHeight = ActualHeight;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            m_titleBarService.IsMaximized = WindowState == WindowState.Maximized;
        }

        /// <summary>
        /// Dragging the title bar moves the window; its buttons handle their own clicks.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
