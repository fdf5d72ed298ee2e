/*
 * Backs the settings page, which lists entries in two groups, web conference and information, and
 * shows each selected entry's sub-page. On every navigation the list is rebuilt and the earlier
 * selection is restored by matching display text, falling back to the first entry. The selected
 * entry's command runs at once so its sub-page opens. Polling every second refreshes the lock flag
 * on the Zoom and Teams entries from their login state. Leaving the page stops the polling and
 * clears all toasts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

using ToastNotifications;

using dalviNo.Common;
using dalviNo.Models;
using dalviNo.Models.Meetings;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
  public class SettingsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
  {
    private readonly IRegionManager m_regionManager;
    /// <summary>
    /// The constructor takes the concrete communicators; here only IsLoggedInWithValidCookies is
    /// read from them.
    /// </summary>
    private readonly IOAuthCommunicator m_zoomCommunicator;
    private readonly IOAuthCommunicator m_teamsCommunicator;
    protected readonly Notifier m_notifier;
    /// <summary>
    /// The same instance is passed to the Zoom and Teams settings pages, so the selection written
    /// into it can be handed back on a later visit.
    /// </summary>
    private SettingsParameters m_parameters;
    private Polling m_polling;
    private ObservableCollection<NavigationEntry> m_navigationItems = new ObservableCollection<NavigationEntry>();
    private NavigationEntry m_selectedNavigationItem;

    public ObservableCollection<NavigationEntry> NavigationItems
    {
      get => m_navigationItems;
      set => SetProperty(ref m_navigationItems, value);
    }

    public NavigationEntry SelectedNavigationItem
    {
      get => m_selectedNavigationItem;
      set => SetProperty(ref m_selectedNavigationItem, value);
    }

    public ICommand SelectionChangedCommand
    {
      get => new DelegateCommand(() =>
      {
        // Does nothing when there is no selection, the entry has no command, or CanExecute returns
        // false.
        if (SelectedNavigationItem?.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
        {
          SelectedNavigationItem.ClickCommand.Execute(null);
        }
      });
    }

    /// <summary>
    /// With false, the region drops this instance after navigating away, so the selection survives
    /// only through the SettingsParameters passed on the next visit.
    /// </summary>
    public bool KeepAlive => false;

    [Obsolete("Use only for DesignInstance", true)]
    public SettingsViewModel()
    {
      var _ = System.ComponentModel.LicenseManager.UsageMode;
    }

    public SettingsViewModel(IRegionManager regionManager, ZoomCommunicator zoomCommunicator, TeamsCommunicator teamsCommunicator, Notifier notifier)
    {
      m_regionManager = regionManager;
      m_zoomCommunicator = zoomCommunicator;
      m_teamsCommunicator = teamsCommunicator;
      m_notifier = notifier;
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
      StopPolling();

      m_notifier.ClearMessages(new ToastNotifications.Lifetime.Clear.ClearAll());
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
      // Missing or differently typed parameters lead to a fresh SettingsParameters, whose
      // LastNavigationSelected is then used to choose the entry.
      if (navigationContext.Parameters[""] is SettingsParameters parameters)
      {
        m_parameters = parameters;
      }
      else
      {
        m_parameters = new SettingsParameters();
      }

      NavigationItems = new ObservableCollection<NavigationEntry>
      {
        // Web conference settings
        new NavigationEntry
        {
          IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Resources/Meetings/zoom.png")),
          Text = Resources.action_selection__web_conference__zoom__item_name,
          ShowLock = !m_zoomCommunicator.IsLoggedInWithValidCookies,
          GroupName = Resources.action_selection__web_conference__caption,
          ClickCommand = new DelegateCommand(() =>
          {
            // Only the Zoom and Teams entries record themselves here; choosing WebRTC, Imprint or
            // About leaves the earlier value in place.
            m_parameters.LastNavigationSelected = Resources.action_selection__web_conference__zoom__item_name;
            m_regionManager.RequestNavigate(
                RegionNames.GetRegionForUri(PageUris.ZoomSettings),
                PageUris.ZoomSettings,
                new NavigationParameters { { "", m_parameters } });
          }),
        },
        new NavigationEntry
        {
          IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Resources/Meetings/teams.png")),
          Text = Resources.action_selection__web_conference__teams__item_name,
          ShowLock = !m_teamsCommunicator.IsLoggedInWithValidCookies,
          GroupName = Resources.action_selection__web_conference__caption,
          ClickCommand = new DelegateCommand(() =>
          {
            m_parameters.LastNavigationSelected = Resources.action_selection__web_conference__teams__item_name;
            m_regionManager.RequestNavigate(
                RegionNames.GetRegionForUri(PageUris.TeamsSettings),
                PageUris.TeamsSettings,
                new NavigationParameters { { "", m_parameters } });
          }),
        },
        new NavigationEntry
        {
          IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Resources/Meetings/webrtc.png")),
          Text = Resources.settings__web_conference__webrtc__item_name,
          ShowLock = false,
          GroupName = Resources.action_selection__web_conference__caption,
          ClickCommand = new DelegateCommand(() =>
          {
            m_regionManager.RequestNavigate(
                RegionNames.GetRegionForUri(PageUris.WebRTCSettings),
                PageUris.WebRTCSettings);
          }),
        },
        // Information
        new NavigationEntry
        {
          Icon = Common.Icons.icon_v3_paragraph,
          Text = Resources.mainmenu_about_imprint,
          ShowLock = false,
          GroupName = Resources.settings__information__caption,
          ClickCommand = new DelegateCommand(() =>
          {
            m_regionManager.RequestNavigate(
                RegionNames.GetRegionForUri(PageUris.Imprint),
                PageUris.Imprint);
          }),
        },
        new NavigationEntry
        {
          Icon = Common.Icons.icon_v3_info_symbol,
          Text = Resources.mainmenu_about,
          ShowLock = false,
          GroupName = Resources.settings__information__caption,
          ClickCommand = new DelegateCommand(() =>
          {
            m_regionManager.RequestNavigate(
                RegionNames.GetRegionForUri(PageUris.About),
                PageUris.About);
          }),
        },
      };

      // Example: if LastNavigationSelected holds the Teams item name, the Teams entry is selected
      // and opens TeamsSettings; an empty or unmatched text yields null, so the Zoom entry at
      // index 0 is used.
      var selectedNavigationItem = !string.IsNullOrEmpty(m_parameters.LastNavigationSelected) ?
        NavigationItems.FirstOrDefault(x => x.Text == m_parameters.LastNavigationSelected) :
        null;

      SelectedNavigationItem = selectedNavigationItem ?? NavigationItems[0];

      // The command is run directly so the sub-page appears on entry, not only after the user
      // changes the selection.
      if (SelectedNavigationItem.ClickCommand != null && SelectedNavigationItem.ClickCommand.CanExecute(null))
      {
        SelectedNavigationItem.ClickCommand.Execute(null);
      }

      // A new Polling is built on every navigation, with UpdateOAuthServiceLoginState as its
      // callback and a one-second interval.
      m_polling = new Polling("SettingsViewModel", StartPolling, StopPolling, null, null, UpdateOAuthServiceLoginState, new TimeSpan(0, 0, 1), true);
      StartPolling();
    }

    private void StartPolling()
    {
      // Before the first navigation m_polling is null, so both start and stop are no-ops.
      m_polling?.Start();
    }

    private void StopPolling()
    {
      m_polling?.Stop();
    }

    private void UpdateOAuthServiceLoginState()
    {
      // Entries are found by display text, and a missing one is skipped; only ShowLock is changed,
      // so the list and the current selection are kept.
      var zoomNavigationEntry = NavigationItems.FirstOrDefault(x => x.Text == Resources.action_selection__web_conference__zoom__item_name);
      if (zoomNavigationEntry != null)
      {
        zoomNavigationEntry.ShowLock = !m_zoomCommunicator.IsLoggedInWithValidCookies;
      }

      var teamsNavigationEntry = NavigationItems.FirstOrDefault(x => x.Text == Resources.action_selection__web_conference__teams__item_name);
      if (teamsNavigationEntry != null)
      {
        teamsNavigationEntry.ShowLock = !m_teamsCommunicator.IsLoggedInWithValidCookies;
      }
    }
  }
}
