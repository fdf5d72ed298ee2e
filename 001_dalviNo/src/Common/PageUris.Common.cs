/*
 * Defines one relative navigation URI per view and registers those views, plus the dialog window
 * and dialog views, with Prism's container. Each URI's text is the view's class name from nameof.
 * RegisterForNavigation<T>() with no name uses that same class name as its key, so navigating by
 * one of these URIs resolves the view registered in Register. Register must run during container
 * setup, before any navigation or dialog request.
 */
using Prism.Ioc;
using System;
using dalviNo.Views;
using dalviNo.Views.Dialogs;
using dalviNo.Windows;

namespace dalviNo.Common
{
    public static class PageUris
    {
        // ----- Client Area Pages -----
        public static readonly Uri GenericMeetingRoom = new Uri($"{nameof(GenericMeetingRoomView)}", UriKind.Relative);
        /// <summary>
        /// nameof yields the bare class name, e.g. "ControlMeetingView", so renaming a view class
        /// changes its URI and its registration key together. UriKind.Relative makes the
        /// constructor reject absolute text.
        /// </summary>
        public static readonly Uri ControlMeeting = new Uri($"{nameof(ControlMeetingView)}", UriKind.Relative);
        public static readonly Uri ControlDevice = new Uri($"{nameof(ControlDeviceView)}", UriKind.Relative);
        public static readonly Uri ControlDeviceMeeting = new Uri($"{nameof(ControlDeviceMeetingView)}", UriKind.Relative);
        public static readonly Uri Webconference = new Uri($"{nameof(WebconferenceView)}", UriKind.Relative);
        public static readonly Uri StartZoomMeeting = new Uri($"{nameof(StartZoomMeetingView)}", UriKind.Relative);
        public static readonly Uri StartTeamsMeeting = new Uri($"{nameof(StartTeamsMeetingView)}", UriKind.Relative);
        public static readonly Uri StartWebRTCMeeting = new Uri($"{nameof(StartWebRTCMeetingView)}", UriKind.Relative);
        public static readonly Uri StreamPlayer = new Uri($"{nameof(StreamPlayerView)}", UriKind.Relative);
        /// <summary>
        /// Listed with the client-area pages, but RegionNames sends this URI to TitleBarFrame.
        /// </summary>
        public static readonly Uri TitleBar = new Uri($"{nameof(TitleBarView)}", UriKind.Relative);
        public static readonly Uri Home = new Uri($"{nameof(HomeView)}", UriKind.Relative);

        // ----- Settings Pages -----
        public static readonly Uri ZoomSettings = new Uri($"{nameof(ZoomSettingsView)}", UriKind.Relative);
        /// <summary>
        /// Sits under the settings heading, yet RegionNames routes it to ClientAreaFrame; the same
        /// holds for TeamsLogin.
        /// </summary>
        public static readonly Uri ZoomLogin = new Uri($"{nameof(ZoomLoginView)}", UriKind.Relative);
        public static readonly Uri TeamsSettings = new Uri($"{nameof(TeamsSettingsView)}", UriKind.Relative);
        public static readonly Uri TeamsLogin = new Uri($"{nameof(TeamsLoginView)}", UriKind.Relative);
        public static readonly Uri WebRTCSettings = new Uri($"{nameof(WebRTCSettingsView)}", UriKind.Relative);
        public static readonly Uri GeneralSettings = new Uri($"{nameof(GeneralSettingsView)}", UriKind.Relative);
        public static readonly Uri ScreenSharingSettings = new Uri($"{nameof(ScreenSharingSettingsView)}", UriKind.Relative);
        public static readonly Uri DriversSettings = new Uri($"{nameof(DriversSettingsView)}", UriKind.Relative);
        public static readonly Uri About = new Uri($"{nameof(AboutView)}", UriKind.Relative);

        /// <summary>
        /// Every URI above has a matching RegisterForNavigation call here. A new page needs both a
        /// URI and a registration, or navigating to it cannot be resolved. The order of calls does
        /// not affect lookup.
        /// </summary>
        public static void Register(IContainerRegistry containerRegistry)
        {
            // ----- Client Area Pages -----
            containerRegistry.RegisterForNavigation<GenericMeetingRoomView>();
            containerRegistry.RegisterForNavigation<ControlMeetingView>();
            containerRegistry.RegisterForNavigation<ControlDeviceView>();
            containerRegistry.RegisterForNavigation<ControlDeviceMeetingView>();
            containerRegistry.RegisterForNavigation<WebconferenceView>();
            containerRegistry.RegisterForNavigation<StartZoomMeetingView>();
            containerRegistry.RegisterForNavigation<StartTeamsMeetingView>();
            containerRegistry.RegisterForNavigation<StartWebRTCMeetingView>();
            containerRegistry.RegisterForNavigation<StreamPlayerView>();
            containerRegistry.RegisterForNavigation<TitleBarView>();
            containerRegistry.RegisterForNavigation<HomeView>();
            // ----- Settings Pages -----
            containerRegistry.RegisterForNavigation<ZoomSettingsView>();
            containerRegistry.RegisterForNavigation<ZoomLoginView>();
            containerRegistry.RegisterForNavigation<TeamsSettingsView>();
            containerRegistry.RegisterForNavigation<TeamsLoginView>();
            containerRegistry.RegisterForNavigation<WebRTCSettingsView>();
            containerRegistry.RegisterForNavigation<GeneralSettingsView>();
            containerRegistry.RegisterForNavigation<ScreenSharingSettingsView>();
            containerRegistry.RegisterForNavigation<DriversSettingsView>();
            containerRegistry.RegisterForNavigation<AboutView>();
            // ----- Dialogs -----
            containerRegistry.RegisterDialogWindow<DialogWindow>();
            containerRegistry.RegisterDialog<MsgBoxView>();
            containerRegistry.RegisterDialog<AddDeviceView>();
            containerRegistry.RegisterDialog<LoginView>();
            containerRegistry.RegisterDialog<CloseMelnotroWindowView>();
            containerRegistry.RegisterDialog<ShareContentView>();
            containerRegistry.RegisterDialog<AddOrEditWebRTCServiceView>();
            containerRegistry.RegisterDialog<InviteParticipantsView>();
            containerRegistry.RegisterDialog<WaitingView>();
            containerRegistry.RegisterDialog<SettingsView>();
        }
    }
}
