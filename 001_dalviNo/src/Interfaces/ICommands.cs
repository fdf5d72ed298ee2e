/*
 * Declares the command contract for talking to a device. Each member except Parse takes the target
 * Device first and returns a CommResults status, and results, where there are any, come back
 * through out or ref parameters. An out parameter is always assigned by the implementation on
 * normal return. A ref parameter must be initialised by the caller and may come back as passed, so
 * callers hand in a ready collection, JsonObject, byte array or value. Parse is generic over
 * IDataParser types with a parameterless constructor, so an implementation can create the result
 * itself. StartAuthentication sends two byte arrays and receives two through ref parameters.
 */
using System;
using dalviNo.Models.RallaRen;
using dalviNo.Models.Communication;
using Device = dalviNo.Models.Device;
using WindowTypes = dalviNo.Models.RallaRen.WindowTypes;
using System.Security.Principal;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using Vanara.PInvoke;
using System.IO;
using System.Text.Json.Nodes;
using System.Collections.ObjectModel;
using dalviNo.UserControls;
using dalviNo.Models;
using DirectN;

namespace dalviNo.Interfaces
{
    public interface ICommands
    {
        //--------------------------------------------------------------------------
        // Windowing & Content
        //--------------------------------------------------------------------------
        CommResults GetWindows(Device dev, out WindowTypes.MelnotroWindows result);
        CommResults GetContentSources(Device dev, out WindowTypes.ContentSources result);
        CommResults GetContentsPerOutput(Device dev, MelnotroOutput output, out WindowTypes.ContentsPerOutput result);
        /// <summary>
        /// Takes its result by ref, unlike GetWindows and GetContentSources, which use out, so the
        /// caller must pass an initialised value.
        /// </summary>
        CommResults GetSimpleWindowsBasicPrivate(Device dev, ref WindowTypes.SimpleMelnotroWindows result);

        /// <summary>
        /// Optional defaults are copied into each calling site at compile time, so changing the 0
        /// or null here only affects callers once they are rebuilt.
        /// </summary>
        CommResults StartAppMeeting(Device dev, MelnotroOutput targetOutput, WindowTypes.WindowType windowType, byte[] parameter, byte restricted = 0, byte[] privateData = null);
        /// <summary>
        /// Differs from StartAppMeeting by taking a window id instead of an output, and by an extra
        /// userId that defaults to 0.
        /// </summary>
        CommResults StartWindowPrivate(Device dev, byte windowId, WindowTypes.WindowType windowType, byte[] parameter, byte restricted = 0, byte[] privateData = null, byte userId = 0);
        CommResults SendWindowControlAction(Device dev, byte id, WindowControlAction state);
        CommResults SendApplicationControlAction(Device dev, byte[] appId,  WindowControlAction state);
        /// <summary>
        /// The caller supplies the JsonObject. Because it is passed by ref, the implementation may
        /// fill it or replace it with another instance.
        /// </summary>
        CommResults GetCookies(Device dev, byte id, ref System.Text.Json.Nodes.JsonObject cookies);
        CommResults GetPreviewWindow(Device dev, ushort preferredWidth, ushort preferredHeight, PictureType pictureType, PreviewSource sourceType, ref WindowTypes.PreviewWindow result);
        
        //--------------------------------------------------------------------------
        // Videobar management
        //--------------------------------------------------------------------------
        CommResults SetMirroring(Device dev, bool enable);

        //--------------------------------------------------------------------------
        // Messaging CancelWindow, SelectWindow - Whiteboard, Screensharing
        //--------------------------------------------------------------------------
        CommResults SendEvent(Device dev, WindowInputEvent evt);
        /// <summary>
        /// Both batch methods take the interface type IInputEvent, so any implementation of it can
        /// go in one array, while SendEvent takes a single WindowInputEvent.
        /// </summary>
        CommResults SendMultipleEvents(Device dev, IInputEvent[] events);
        CommResults SendAppMultipleEvents(Device dev, IInputEvent[] events);

        //--------------------------------------------------------------------------
        // Start Authentication
        //--------------------------------------------------------------------------
        CommResults StartAuthentication(Device dev, byte[] appHash, byte[] cNonce, ref byte[] cbHash, ref byte[] sNonce);

        /// <summary>
        /// The Collection&lt;string&gt; is passed by ref, so it must exist before the call.
        /// </summary>
        CommResults GetFileList(Device dev, string path, ref Collection<string> files);

        //--------------------------------------------------------------------------
        // File transfer
        //--------------------------------------------------------------------------

        CommResults GetFileDownload(Device dev, string srcFilename, string dstFilename);

        // a parsing method where I can use templates
        void Parse<T>(byte[] data, ref CommResults commResult, ref T result) where T : IDataParser, new();

        /// <summary>
        /// The Send…ControlAction methods share one shape: device, a byte window id and an action
        /// enum specific to the content type.
        /// </summary>
        CommResults SendPdfControlAction(Device dev, byte id, PdfControlAction state);

        CommResults SendVisualizerControlAction(Device dev, byte id, VisualizerControlAction state);

        CommResults SendOfficeControlAction(Device dev, byte id, OfficeControlAction state);

        CommResults SendImageControlAction(Device dev, byte id, ImageControlAction state);

        CommResults SendVideoControlAction(Device dev, byte id, VideoControlAction action);

        CommResults SendAudioControlAction(Device dev, byte id, AudioControlAction state);

        CommResults SetAudioPosition(Device dev, byte id, int progress);

        CommResults SetVideoPosition(Device dev, byte id, int progress);

        CommResults SetVolumeState(Device dev, byte id, MelnotroVolumeState state, byte parameter);


        /// <summary>
        /// Framing type and method each have a setter here and a getter further down, in
        /// GetFramingMethod and GetFramingType.
        /// </summary>
        CommResults SetFramingType(Device dev, FramingType framingType);
        CommResults SetFramingMethod(Device dev, FramingMethod framingMethod);
        CommResults GetOffice365LocalAccount(Device dev, out bool enabled);
        CommResults SendOffice365ControlAction(Device dev, byte windowId, Office365ControlAction action, string url = "");

        CommResults SendBrowserControlAction(Device dev, byte id, BrowserControlAction state);
        CommResults SetBrowserUrlOrSearch(Device dev, byte id, string url);

        CommResults GetFramingMethod(Device dev, out FramingMethod framingMethod);
        CommResults GetFramingType(Device dev, out FramingType framingType);
        //--------------------------------------------------------------------------
        // vMeeting - Arranger & Engine
        //--------------------------------------------------------------------------
        CommResults StartLocalMeetingRoom(Device dev, byte id, WindowTypes.WindowType meetingType);
        /// <summary>
        /// Getters in this group mix ref and out. GetvMeetingMode and GetvMeetingStartSession use
        /// ref, so their arguments must be set before the call.
        /// </summary>
        CommResults GetvMeetingMode(Device dev, ref bool enabled);
        CommResults GetvMeetingStartSession(Device dev, ref byte[] sessionId);
        CommResults GetRemotePassword(Device dev, out bool loginRequired);
        CommResults SetScreensaverOff(Device dev);
        CommResults GetScreenSaverState(Device dev, out ScreenSaverState state);
        /// <summary>
        /// Set and get exchange the same CBAccessToken type, the getter by ref, so the caller
        /// passes an existing token.
        /// </summary>
        CommResults SetAccessToken(Device dev, CBAccessToken token);
        CommResults GetAccessToken(Device dev, ref CBAccessToken result);
        CommResults GetTeamsStatus(Device dev, ref TeamsStatusInfo result);
        CommResults GetZoomLocalAccountStatus(Device dev, out ZoomLoginState loginState);
        CommResults GetZoomLocalAccountInfo(Device dev, out ZoomAccountInfo result);
        CommResults GetZoomSettings(Device dev, out ZoomSettings result);
        /// <summary>
        /// The access level passed to the login is the same AccessLevel enum that GetLoginLevel
        /// reports through its out parameter.
        /// </summary>
        CommResults DoLoginCB(Device dev, byte[] password, AccessLevel accessLevel, byte[] PIN);
        CommResults GetLoginLevel(Device dev, out AccessLevel level);

        CommResults GetAppRecording(Device dev, ref bool result);

        CommResults GetPasswordType(Device dev, out PasswordType passwordType);

        CommResults GetWebconferenceScreenshare(Device dev, out bool isActive);

        CommResults SetMasterVolume(Device dev, int volume);

        /// <summary>
        /// Master volume is an int in both SetMasterVolume and GetMasterVolume. The videobar master
        /// mute and mic mute pairs that follow use bool setters with out getters.
        /// </summary>
        CommResults GetMasterVolume(Device dev, out int volume);
        CommResults SetVideobarMasterMute(Device dev, bool muted);
        CommResults GetVideobarMasterMute(Device dev, out bool isMuted);
        CommResults SetVideobarMicMute(Device dev, bool muted);
        CommResults GetVideobarMicMute(Device dev, out bool isMuted);



        /// <summary>
        /// Zoom wide and zoom tele each have separate start and stop calls with no speed or amount
        /// argument, four methods in all.
        /// </summary>
        CommResults StartVideobarZoomWide(Device dev);

        CommResults StartVideobarZoomTele(Device dev);

        CommResults StopVideobarZoomWide(Device dev);

        CommResults StopVideobarZoomTele(Device dev);

        CommResults PanTiltMove(Device dev, CameraMoveX x, CameraMoveY y);

        /// <summary>
        /// Recalling and storing take the same Preset type for the preset to act on.
        /// </summary>
        CommResults RecallPTZPreset(Device dev, Preset preset);

        CommResults StorePTZPreset(Device dev, Preset preset);

        CommResults GetPresentationMode(Device dev, out PresentationMode mode, out bool isMirrorSourceOpen);

        /// <summary>
        /// The only method in this contract with an explicit timeout parameter.
        /// </summary>
        CommResults GetPower(Device dev, out bool isPowerOn, int timeout);

        CommResults GetMelnotroStatus(Device dev, out MelnotroStatus result);

        CommResults GetDateTime(Device dev, out DateTime dateTime);



        CommResults SendVisualizerZoomFocusControlAction(Device dev, byte id, VisualizerZoomFocusControlAction state, ushort speed);

        CommResults SendAnnotationWhiteboardPaintAction(Device dev, PaintAction action, byte plane, ushort xPosition, ushort yPosition);

        /// <summary>
        /// Colour is passed as four separate bytes for red, green, blue and alpha, each 0 to 255,
        /// alongside the tool and the pen size.
        /// </summary>
        CommResults SetAnnotationWhiteboardSettings(Device dev, byte id, AnnotationWhiteboardTool tool, byte red, byte green, byte blue, byte alpha, byte penSize);
        CommResults SendAnnotationWhiteboardAction(Device dev, byte plane, AnnotationWhiteboardAction action);
        /// <summary>
        /// Overload of the previous method with an extra ulong clientId, and callers choose the
        /// variant by argument count.
        /// </summary>
        CommResults SendAnnotationWhiteboardAction(Device dev, byte plane, AnnotationWhiteboardAction action, ulong clientId);

        CommResults GetScreenshareWindow(Device dev, ref bool visible);
        CommResults SetScreenshareWindow(Device dev, bool show);
        CommResults StartWebRTCScreenshare(Device dev, StartWebRTCScreenshareAction action);

        CommResults GetWebconferenceAppStatus(Device dev, out WebconferenceAppStatus result);

        CommResults GetVisualizerStatus(Device dev, ref VisualizerStatus result);
        CommResults GetPowerDownMode(Device dev, out PowerDownMode powerDownMode);
        CommResults GetvCastEnabled(Device dev, out bool enabled);
        CommResults GetvCastPasswordMode(Device dev, out VCastPasswordMode mode);
        CommResults StartvCast(Device dev, string displayName, string pin);
        CommResults GetRTSPStreamingMode(Device dev, out bool result);
        CommResults GetStreamingMode(Device dev, out bool result);
        CommResults GetViewerSupport(Device dev, out bool result);

        CommResults GetWebRTC(Device dev, ref bool enabled);
        /// <summary>
        /// CreateWebRTCSession hands back a ulong sessionId through out, which is the type
        /// GetWebRTCAnswer takes. StopWebRTCSession takes no session id.
        /// </summary>
        CommResults GetWebRTCAnswer(Device dev, ulong sessionId, out string answer);
        CommResults CreateWebRTCSession(Device dev, string offer, out ulong sessionId);
        CommResults StopWebRTCSession(Device dev);

        CommResults GetCameraShutter(Device dev, out CameraShutterState cameraShutterState);
        CommResults SetCameraShutter(Device dev, CameraShutterState cameraShutterState);
        CommResults GetCameraBackSessionActive(Device dev, out bool active);
        CommResults GetControlScreenEnabled(Device dev, out bool active);
        CommResults GetCameraBackFunctionEnabled(Device dev, out bool enabled);
        CommResults GetWindowFree(Device dev, out bool isFreeWindowAvailable);
        CommResults SetPINStatus(Device dev, bool showPIN);
        CommResults GetAnnotationPINStatus(Device dev, out bool showPin);
        /// <summary>
        /// Returns the connection id through a ref byte array, so the caller passes an array the
        /// implementation may replace.
        /// </summary>
        CommResults GetConnectionID(Device dev, ref byte[] connectionID);
        CommResults GetUSBMode(Device dev, out bool usbMode);
    }
}
