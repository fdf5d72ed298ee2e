/*
 * Binds the screen-sharing options to saved application settings. Each property starts from
 * Settings.Default, and its setter saves and publishes a change event only when the value actually
 * changes. Dual share publishes its own event; every other option shares one. The display name is
 * cut to a UTF-8 byte limit before it is stored. Navigation needs no state, and the instance is
 * not kept alive.
 */
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using dalviNo.Events;
using dalviNo.Helper;
using dalviNo.Properties;

namespace dalviNo.ViewModels
{
    public class ScreenSharingSettingsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Null when built by the design-time constructor, which is why every setter publishes
        /// through ?.
        /// </summary>
        public IEventAggregator m_eventAggregator;

        /// <summary>
        /// Field initializers copy the saved values when the instance is constructed.
        /// </summary>
        private bool m_audioEnabled = Settings.Default.ScreenShareAudioEnabled;
        public bool AudioEnabled
        {
            get { return m_audioEnabled; }
            set
            {
                // SetProperty returns false for an unchanged value, so no save or event happens
                // then.
                if (SetProperty(ref m_audioEnabled, value))
                {
                    Settings.Default.ScreenShareAudioEnabled = value;
                    Settings.Default.Save();
                    // The event carries no payload; listeners only learn that something changed.
                    m_eventAggregator?.GetEvent<ScreenShareSettingChangedEvent>().Publish();
                }
            }
        }

        private bool m_autoStopScreenShare = Settings.Default.ScreenShareAutoStop;
        public bool AutoStopScreenShare
        {
            get { return m_autoStopScreenShare; }
            set
            {
                if (SetProperty(ref m_autoStopScreenShare, value))
                {
                    Settings.Default.ScreenShareAutoStop = value;
                    Settings.Default.Save();
                    m_eventAggregator?.GetEvent<ScreenShareSettingChangedEvent>().Publish();
                }
            }
        }

        private bool m_support4KEnabled = Settings.Default.ScreenShareUse4K;
        public bool Support4KEnabled
        {
            get { return m_support4KEnabled; }
            set
            {
                if (SetProperty(ref m_support4KEnabled, value))
                {
                    Settings.Default.ScreenShareUse4K = value;
                    Settings.Default.Save();
                    m_eventAggregator?.GetEvent<ScreenShareSettingChangedEvent>().Publish();
                }
            }
        }

        private bool m_autoDisplayName = Settings.Default.ScreenShareAutoDisplayName;
        public bool AutoDisplayName
        {
            get { return m_autoDisplayName; }
            set
            {
                if (SetProperty(ref m_autoDisplayName, value))
                {
                    Settings.Default.ScreenShareAutoDisplayName = value;
                    Settings.Default.Save();
                    m_eventAggregator?.GetEvent<ScreenShareSettingChangedEvent>().Publish();
                }
            }
        }

        private string m_displayName = Settings.Default.ScreenShareDisplayName;
        public string DisplayName
        {
            get { return m_displayName; }
            set
            {
                // The limit counts bytes, not characters: an "é" takes two bytes, so fewer
                // accented characters fit than ASCII ones.
                if (Encoding.UTF8.GetBytes(value).Length > FormatHelper.MAX_DISPLAY_NAME_LENGTH)
                {
                    value = FormatHelper.TruncateToUTF8ByteLimit(value, FormatHelper.MAX_DISPLAY_NAME_LENGTH);
                }

                // The truncated value is what gets compared, stored and saved.
                if (SetProperty(ref m_displayName, value))
                {
                    Settings.Default.ScreenShareDisplayName = value;
                    Settings.Default.Save();
                    m_eventAggregator?.GetEvent<ScreenShareSettingChangedEvent>().Publish();
                }
            }
        }

        private bool m_dualShareEnabled = Settings.Default.ScreenShareDualShareEnabled;
        public bool DualShareEnabled
        {
            get { return m_dualShareEnabled; }
            set
            {
                if (SetProperty(ref m_dualShareEnabled, value))
                {
                    Settings.Default.ScreenShareDualShareEnabled = value;
                    Settings.Default.Save();
                    // A separate event lets dual-share listeners react apart from the other
                    // options.
                    m_eventAggregator?.GetEvent<ScreenShareDualShareEnabledChangedEvent>().Publish();
                }
            }
        }
        /// <summary>
        /// False makes Prism drop this view from the region on navigating away.
        /// </summary>
        public bool KeepAlive { get { return false; } }

        /// <summary>
        /// Only a warning here, unlike the other design constructors; the setters run fully,
        /// including Settings.Default.Save, but publish nothing because there is no event
        /// aggregator.
        /// </summary>
        [Obsolete("Use only for DesignInstance", false)]
        public ScreenSharingSettingsViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                AudioEnabled = true;
                AutoStopScreenShare = true;
                Support4KEnabled = true;
                AutoDisplayName = false;
                DisplayName = "Test Name";
                DualShareEnabled = false;
            }
        }

        public ScreenSharingSettingsViewModel(IEventAggregator eventAggregator)
        {
            m_eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Any navigation may reuse this view, and both navigation callbacks are no-ops.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext) { }
    }
}
