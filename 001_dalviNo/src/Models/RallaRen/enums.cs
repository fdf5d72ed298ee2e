/*
 * Groups the byte codes for control actions, device states and modes, one enum per command family.
 * Most are byte-backed; VisualizerControlAction is int-backed. Several families reuse member names
 * with different numbers, so a value must be cast only to the enum it came from, never to another
 * family.
 */
using System.Security.RightsManagement;
using dalviNo.Services;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace dalviNo.Models.RallaRen
{
    /// <summary>
    /// Four codes from 0x00 to 0x03, pairing zoom wide and tele with focus far and near.
    /// </summary>
    public enum VisualizerZoomFocusControlAction : byte {
        ZoomWide = 0x00,
        ZoomTele = 0x01,
        FocusFar = 0x02,
        FocusNear = 0x03
    }

    /// <summary>
    /// No member takes 0x03 or 0x04; the aux-copy and screen-sharing codes each come as an on, off
    /// and toggle triple.
    /// </summary>
    public enum WindowControlAction : byte
    {
        Close = 0x00,
        Fullscreen = 0x01,
        Normal = 0x02,
        ToggleFullscreenNormal = 0x05,
        AuxCopyOn = 0x06,
        AuxCopyOff = 0x07,
        AuxCopyToggle = 0x08,
        WebRTCScreenSharingOn = 0x09,
        WebRTCScreenSharingOff = 0x0A,
        WebRTCScreenSharingToggle = 0x0B
    }

    public enum VideoControlAction : byte
    {
        Play = 0x00,
        Pause = 0x01,
        Stop = 0x02,
        Forward = 0x03,
        Rewind = 0x04,
        FullPath = 0x05,
        Seek = 0x06,
        /// <summary>
        /// Alias of Seek, so both names stand for 0x06.
        /// </summary>
        SetProgressValue = Seek,
        LoopOff = 0x07,
        LoopOn = 0x08,
        LoopToggle = 0x09
    }

    /// <summary>
    /// Int-backed and starting at 4, so default(VisualizerControlAction), which is 0, has no name.
    /// </summary>
    public enum VisualizerControlAction
    {
        AutoFocusOn = 4,
        AutoFocusOff = 5,
        FreezeOn = 6,
        FreezeOff = 7,
        PresetSave = 8,
        PresetRecall = 9,
        AutoFocusToggle = 10,
        FreezeToggle = 11,
        PowerOn = 12,
        PowerOff = 13,
        PowerToggle = 14,
        LightOn = 15,
        LightOff = 16,
        LightToggle = 17,
        CaptureAreaShiftOn = 18,
        CaptureAreaShiftOff = 19,
        CaptureAreaShiftToggle = 20,
        OnePushAutoFocus = 21
    }

    /// <summary>
    /// Zero-based, so an unset value reads as ToggleAudioMute.
    /// </summary>
    public enum ZoomControlAction : byte
    {
        ToggleAudioMute = 0,
        LeaveMeeting = 1,
        ToggleScreenshare = 2,
        ToggleVideo = 3,
        EndLocalMeeting = 4,
        ToggleAudioMuteForAllParticipants = 5,
        ToggleShowParticipants = 6,
        ToggleSpeakerGalleryView = 7,
    }

    /// <summary>
    /// 0x01 has no member, and the default 0 is Undefined.
    /// </summary>
    public enum ZoomLoginState : byte
    {
        Undefined = 0x00,
        LoggedOut = 0x02,
        Connected = 0x03,
        Disconnected = 0x04
    }

    public enum TeamsStatus : byte
    {
        Inactive = 0x00,
        ActiveWithoutAccess = 0x01,
        ActiveWithAccess = 0x02
    }

    public enum PictureType : byte
    {
        Jpeg = 0
    }

    /// <summary>
    /// Starts at 1, so a default of 0 names no preset; Home is 1 and Preset1 is 2.
    /// </summary>
    public enum Preset : byte
    {
        Home = 1,
        Preset1 = 2,
        Preset2 = 3
    }

    public enum PasswordType : byte
    {
        Password = 0,
        PIN = 1
    }

    public enum StartWebRTCScreenshareAction : byte
    {
        Done = 0,
        Cancel = 1
    }

    public enum Status : byte
    {
        NotConnected = 0,
        ConnectedWithFullIntegrationSupport = 1
    }


    public enum ZoomAction : byte
    {
        Wide = 0x01,
        Tele = 0x02,
        /// <summary>
        /// The start codes are the plain codes plus 0x10: StartWide at 0x11 is Wide at 0x01 plus
        /// 0x10.
        /// </summary>
        StartWide = 0x11,
        StartTele = 0x12
    }

    public enum PaintAction : byte
    {
        Finished = 0x00,
        Continued = 0x01
    }

    public enum PowerDownMode : byte
    {
        Suspend = 0x00,
        Shutdown = 0x01,
        PowerSaving = 0x02
    }

    public enum PresentationMode : byte
    {
        Meeting = 0x00,
        Lecture = 0x01
    }

    public enum PreviewSource : byte
    {
        Main = 0x00,
        HDMI1 = 0x01,
        HDMI2 = 0x02,
        MainAndOSDMenu = 0x03,
        /// <summary>
        /// No member takes 0x04.
        /// </summary>
        SharedWindow = 0x05,
        MeetingWindow = 0x06
    }


    public enum ScreenSaverState : byte
    {
        Off = 0x00,
        Standby = 0x01,
        ScreenOff = 0x02,
        Screensaver = 0x03,
        /// <summary>
        /// 0xFF marks an unknown state, outside the 0x00 to 0x03 range of the named states.
        /// </summary>
        Unknown = 0xFF
    }

    public enum VCastPasswordMode : byte
    {
        None = 0x00,
        PIN = 0x01
    }

    /// <summary>
    /// Shares names with PdfControlAction up to PreviousPage at 0x08, then the numbering diverges:
    /// SetZoomToFullPage is 0x0B here but 0x0C there.
    /// </summary>
    public enum OfficeControlAction : byte
    {
        ZoomIn = 0x01,
        ZoomOut = 0x02,
        CursorDown = 0x03,
        CursorUp = 0x04,
        CursorRight = 0x05,
        CursorLeft = 0x06,
        NextPage = 0x07,
        PreviousPage = 0x08,
        NextWorksheet = 0x09,
        PreviousWorksheet = 0x0A,
        SetZoomToFullPage = 0x0B,
        SetZoomToFullWidth = 0x0C,
        ScrollDown = 0x0D,
        ScrollUp = 0x0E,
        ScrollRight = 0x0F,
        ScrollLeft = 0x10
    }

    /// <summary>
    /// 0x09 has no member; full-height, full-width and full-page zoom take 0x0A to 0x0C.
    /// </summary>
    public enum PdfControlAction : byte
    {
        ZoomIn = 0x01,
        ZoomOut = 0x02,
        CursorDown = 0x03,
        CursorUp = 0x04,
        CursorRight = 0x05,
        CursorLeft = 0x06,
        NextPage = 0x07,
        PreviousPage = 0x08,
        SetZoomToFullHeight = 0x0A,
        SetZoomToFullWidth = 0x0B,
        SetZoomToFullPage = 0x0C,
        ScrollDown = 0x0D,
        ScrollUp = 0x0E,
        ScrollRight = 0x0F,
        ScrollLeft = 0x10
    }

    /// <summary>
    /// Numbered from Url at 0x00, so names shared with the other control enums have different
    /// values; for example ZoomIn is 0x03 here and 0x01 in OfficeControlAction.
    /// </summary>
    public enum Office365ControlAction : byte
    {
        Url = 0x00,
        Reload = 0x01,
        Stop = 0x02,
        ZoomIn = 0x03,
        ZoomOut = 0x04,
        CursorDown = 0x05,
        CursorUp = 0x06,
        CursorRight = 0x07,
        CursorLeft = 0x08,
        Back = 0x09,
        Forward = 0x0A,
        ScrollDown = 0x0B,
        ScrollUp = 0x0C,
        ScrollRight = 0x0D,
        ScrollLeft = 0x0E,
        TeamsToggleScreenshare = 0x0F,
        TeamsToggleVideo = 0x10,
        TeamsToggleAudioMute = 0x11,
        TeamsEndMeeting = 0x12,
        TeamsJoinMeeting = 0x13,
        TeamsToggleRaiseHand = 0x14,
        TeamsToggleShowParticipants = 0x15
    }
}
