/*
 * Maps a page URI from PageUris to the name of the frame region that hosts it: the client area,
 * the start-meeting detail frame, the settings detail frame, or the title bar. Any other URI
 * yields null.
 */
using System;

namespace dalviNo.Common
{
    public static class RegionNames
    {
        public static readonly string ClientAreaFrame = "ClientAreaFrame";
        public static readonly string StartMeetingDetailFrame = "StartMeetingDetailFrame";
        public static readonly string SettingsDetailFrame = "SettingsDetailFrame";
        public static readonly string TitleBarFrame = "TitleBarFrame";

        /// <summary>
        /// Uri's == operator compares values, not references, so a new relative Uri made from the
        /// same view name also matches. ZoomLogin and TeamsLogin go to the client area, not the
        /// settings frame.
        /// </summary>
        public static string GetRegionForUri(Uri uri)
        {
            if (uri == PageUris.Home || uri == PageUris.ControlDevice || uri == PageUris.StreamPlayer ||
                uri == PageUris.Webconference || uri == PageUris.GenericMeetingRoom || 
                uri == PageUris.ControlDeviceMeeting || uri == PageUris.ZoomLogin || uri == PageUris.TeamsLogin)
            {
                return ClientAreaFrame;
            }
            else if (uri == PageUris.StartZoomMeeting || uri == PageUris.StartTeamsMeeting || uri == PageUris.StartWebRTCMeeting)
            {
                return StartMeetingDetailFrame;
            }
            else if (uri == PageUris.ZoomSettings || uri == PageUris.TeamsSettings || uri == PageUris.WebRTCSettings ||
                     uri == PageUris.GeneralSettings || uri == PageUris.ScreenSharingSettings || uri == PageUris.DriversSettings || uri == PageUris.About)
            {
                return SettingsDetailFrame;
            }
            else if (uri == PageUris.TitleBar)
            {
                return TitleBarFrame;
            }
            // ControlMeeting and any URI not listed end here. Callers get null rather than an
            // exception and must check for it.
            return null;
        }
    }
}
