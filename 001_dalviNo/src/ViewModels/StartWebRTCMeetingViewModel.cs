using System;
using System.ComponentModel;
using System.Windows;
using dalviNo.Interfaces;
using dalviNo.Models.Communication;
using dalviNo.Models.Meetings;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using dalviNo.ViewParameters;
using System.Windows.Input;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Start meeting view model.
    /// </summary>
    public class StartWebRTCMeetingViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Private members

        /// <summary>
        /// Instance of IMeetingService.
        /// </summary>
        private readonly IMeetingService m_meetingService;

        /// <summary>
        /// Selected WebRTC service.
        /// </summary>
        private WebRTCServiceEntry? m_service;

        /// <summary>
        /// Command executed when the view should be closed.
        /// </summary>
        private ICommand? m_closeViewCommand = null;
        #endregion

        #region Public commands

        /// <summary>
        /// Gets the command executed when the join meeting button is clicked.
        /// </summary>
        public ICommand JoinMeetingCommand
        {
            get { return new DelegateCommand(JoinMeeting); }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for design-time purpose.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public StartWebRTCMeetingViewModel()
        {
            // Constructor for design-time purpose
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
            }
        }

        /// <summary>
        /// Constructor with dependency-injection.
        /// </summary>
        /// <param name="meetingService">Instance of meeting service.</param>
        public StartWebRTCMeetingViewModel(IMeetingService meetingService)
        {
            // Store interfaces
            m_meetingService = meetingService;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Gets a value indicating whether the view shall be kept alive.
        /// </summary>
        public bool KeepAlive => false;

        /// <summary>
        /// Determines if this instance is the navigation target.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        /// <returns>true</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Called from before we navigate away from the current view.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Call when the view is navigated to.
        /// </summary>
        /// <param name="navigationContext">Navigation context.</param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Navigations without StartWebRTCMeetingParameters leave the service unset, and then
            // JoinMeeting fails on m_service.
            StartWebRTCMeetingParameters? parameters = navigationContext.Parameters[StartWebRTCMeetingParameters.ParameterKey] as StartWebRTCMeetingParameters;

            if (parameters is not null)
            {
                m_service = parameters.Service;
                m_closeViewCommand = parameters.CloseCommand;
                // The meeting service shares this view's close command so it can close the view
                // after the join.
                m_meetingService.CloseMeetingViewCommand = parameters.CloseCommand;
            }
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Command executed when the join meeting button has been clicked.
        /// </summary>
        private async void JoinMeeting()
        {
            // The selected service's URL is used as the join URL for a browser meeting. There is
            // no sub type here.
            var commResult = await m_meetingService.StartMeeting(new MeetingType(MeetingFamily.WebRTC, MeetingSubType.None), new Meeting() { JoinUrl = m_service!.Url!});

            // Uses the same close rule as CloseViewIfRequired in the OAuth base: keep the view
            // open on no error or on auth required, and close it for any other result.
            if (commResult != CommResults.NoError && commResult != CommResults.Err_AuthRequired &&
                m_closeViewCommand is not null && m_closeViewCommand.CanExecute(commResult))
            {
                // Close command exists for this view so execute it
                m_closeViewCommand.Execute(commResult);
            }
        }
        #endregion
    }
}
