using Notifications.Wpf.Core;
using Prism.Mvvm;
using Prism.Regions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalviNo.Models;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Base for all ViewModels implementing IAction interface
    /// </summary>
    public abstract class ActionViewModelBase : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region [Properties]
        protected IRegionManager RegionManager { get; }
        protected ActionParameters? Parameters { get; set; }
        protected NotificationManager NotificationManager { get; }
        public Device? Device { get; protected set; }
        public ICommand? CloseCommand
        {
            get => m_closeCommand;
            set => SetProperty(ref m_closeCommand, value);
        }
        #endregion //[Properties]
        private ICommand? m_closeCommand;

        #region [Constructor]
#pragma warning disable CS0809 // Veraltetes Element überschreibt nicht veraltetes Element
        /// <summary>
        /// Designer-only constructor that builds a sample device for previews; calling it from code
        /// does not compile.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public ActionViewModelBase()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                Device = new Device("12345678", "V1.50f", "CB1", string.Empty, "Test with a very very very long name", System.Net.IPAddress.Loopback, System.Net.IPAddress.Loopback, null!);
            }
        }
#pragma warning restore CS0809 // Veraltetes Element überschreibt nicht veraltetes Element

        public ActionViewModelBase(IRegionManager? regionManager, NotificationManager notificationManager)
        {
            // A null region manager is accepted here, so derived code must not rely on
            // RegionManager being set.
            RegionManager = regionManager!;
            NotificationManager = notificationManager;
        }
        #endregion //[Constructor]

        #region [INavigationAware]

        /// <summary>
        /// Determines whether this instance [can navigate to] the specified navigation context.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        /// <returns>true if this instance accepts the navigation request; otherwise, false.</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Called when the implementer is being navigated away from.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Called when the implementer has been navigated to.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Parameters of any other type, or none, leave Parameters, Device and CloseCommand
            // unchanged.
            if (navigationContext.Parameters[string.Empty] is ActionParameters parameters)
            {
                Parameters = parameters;
                Device = parameters.Device;
                CloseCommand = parameters.CloseCommand;
            }
        }
        #endregion //[INavigationAware]

        #region [IRegionMemberLifetime]
        /// <summary>
        /// Not kept alive, so state from an earlier navigation is never reused.
        /// </summary>
        public bool KeepAlive { get { return false; } }
        #endregion //[IRegionMemberLifetime]
    }
}
