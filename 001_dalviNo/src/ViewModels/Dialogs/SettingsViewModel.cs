/*
 * Runs a settings dialog with a menu and a detail region. Each Open method hides the menu and asks
 * the region manager to navigate the region tied to a page URI to that page, and BackToMenu shows
 * the menu again. Opening the dialog builds a Polling object from this class's start and stop
 * methods, UpdateOAuthServiceLoginState and a one-second TimeSpan, and then starts it. A close
 * that goes through RaiseRequestClose first closes the notifications and stops the polling.
 */
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using Notifications.Wpf.Core;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalviNo.Common;
using dalviNo.Models;
using dalviNo.Models.Meetings;
using dalviNo.Properties;

namespace dalviNo.ViewModels.Dialogs
{
	public class SettingsViewModel : DialogViewModelBase
	{
        private readonly IRegionManager m_regionManager;
        private readonly IOAuthCommunicator m_zoomCommunicator;
        private readonly IOAuthCommunicator m_teamsCommunicator;
        private readonly NotificationManager m_notificationManager;
        private Polling m_polling;
        private bool m_isMenuVisibility = true;

        public bool IsMenuVisibility
		{
			get => m_isMenuVisibility;
			set => SetProperty(ref m_isMenuVisibility, value);
		}

		/// <summary>
		/// Read from the application settings on every access, so it follows the stored value.
		/// </summary>
		public static bool IsScreenShareAndBYOMVisible => Settings.Default.ScreenShareEnable;

		public ICommand OpenZoomSettingsCommand => new DelegateCommand(OpenZoomSettings);
		public ICommand OpenTeamsSettingsCommand => new DelegateCommand(OpenTeamsSettings);
        public ICommand OpenWebRTCSettingsCommand => new DelegateCommand(OpenWebRTCSettings);
        public ICommand OpenGeneralSettingsCommand => new DelegateCommand(OpenGeneralSettings);
		public ICommand OpenScreenSharingSettingsCommand => new DelegateCommand(OpenScreenSharingSettings);
		public ICommand OpenDriversSettingsCommand => new DelegateCommand(OpenDriversSettings);
		public ICommand OpenAboutCommand => new DelegateCommand(OpenAbout);
		public ICommand BackToMenuCommand => new DelegateCommand(BackToMenu);
		public ICommand CloseCommand { get; set; }

		public static bool KeepAlive => false;


        [Obsolete("Use only for DesignInstance", true)]
        public SettingsViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
				return;
		}

		/// <summary>
		/// The concrete communicators are injected but kept only as IOAuthCommunicator. The base
		/// class's m_regionName is pointed at the settings detail frame.
		/// </summary>
		public SettingsViewModel(IRegionManager regionManager, ZoomCommunicator zoomCommunicator, TeamsCommunicator teamsCommunicator, NotificationManager notificationManager)
		{
			m_regionManager = regionManager;
			m_zoomCommunicator = zoomCommunicator;
			m_teamsCommunicator = teamsCommunicator;
			m_notificationManager = notificationManager;
			m_regionName = RegionNames.SettingsDetailFrame;
		}

		public override void OnDialogOpened(IDialogParameters parameters)
		{
			base.OnDialogOpened(parameters);

			// Each opening creates a new Polling, which replaces any earlier one in the field.
			m_polling = new Polling(nameof(SettingsViewModel), StartPolling, StopPolling, null, null, UpdateOAuthServiceLoginState, TimeSpan.FromSeconds(1), 0);
			StartPolling();
		}

		private void OpenZoomSettings()
		{
            // The menu is hidden before navigating and stays hidden across later Open calls until
            // BackToMenu shows it.
            if (IsMenuVisibility)
				IsMenuVisibility = false;

			m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ZoomSettings), PageUris.ZoomSettings);
		}

		private void OpenTeamsSettings()
		{
            if (IsMenuVisibility)
                IsMenuVisibility = false;

			m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.TeamsSettings), PageUris.TeamsSettings);
		}

        private void OpenWebRTCSettings()
        {
            if (IsMenuVisibility)
                IsMenuVisibility = false;

            m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.WebRTCSettings), PageUris.WebRTCSettings);
        }

        private void OpenGeneralSettings()
		{
            if (IsMenuVisibility)
                IsMenuVisibility = false;

			m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.GeneralSettings), PageUris.GeneralSettings);
		}

		private void OpenScreenSharingSettings()
		{
            if (IsMenuVisibility)
                IsMenuVisibility = false;

			m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.ScreenSharingSettings), PageUris.ScreenSharingSettings);
		}

		private void OpenDriversSettings()
		{
            if (IsMenuVisibility)
                IsMenuVisibility = false;

			m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.DriversSettings), PageUris.DriversSettings);
		}

		private void OpenAbout()
		{
            if (IsMenuVisibility)
                IsMenuVisibility = false;

			m_regionManager.RequestNavigate(RegionNames.GetRegionForUri(PageUris.About), PageUris.About);
		}

		private void BackToMenu() => IsMenuVisibility = true;

		/// <summary>
		/// Notifications are closed and polling is stopped before the base class raises the close,
		/// so every close routed through here does both.
		/// </summary>
		protected override void RaiseRequestClose(IDialogResult dialogResult)
		{
			m_notificationManager.CloseAllAsync();
			StopPolling();
			base.RaiseRequestClose(dialogResult);
		}

		private void StartPolling()
		{
			// The null-conditional makes this do nothing before OnDialogOpened has created
			// m_polling, for example on a close that comes first.
			m_polling?.Start();
		}

		private void StopPolling()
		{
			m_polling?.Stop();
		}

		private void UpdateOAuthServiceLoginState()
		{
		}
    }
}
