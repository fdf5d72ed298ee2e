/*
 * Lists the protocol command codes as ushort values, matching the ushort Command parameter of the
 * ICommunicator send methods. Codes are grouped by device family: the older VZ set at 0x00xx, VZ2
 * at 0x4xxx, the CB family from 0xCBxx to 0xCDxx, and CVB camera commands at 0xBAxx. The group
 * comments name which models accept each block. No two members share a value, so turning a
 * received code back into a name gives exactly one member.
 */
using dalviNo.Models.ScreenSharing;

namespace dalviNo.Models.RallaRen
{
    public enum Cmd : ushort
    {
        /// <summary>
        /// First-generation VZ identity queries; VZ2 repeats them from 0x4000 with different
        /// offsets, e.g. serial number at 0x0012 here and 0x4002 there.
        /// </summary>
        VZ_MODEL = 0x0011,
        VZ_SERIAL_NUMBER = 0x0012,
        VZ_FIRMWARE_VERSION = 0x0013,
        VZ_DESCRIPTION = 0x001A,

        VZ2_MODEL = 0x4000,
        VZ2_SERIAL_NUMBER = 0x4002,
        VZ2_FIRMWARE_VERSION = 0x4003,
        VZ2_DESCRIPTION = 0x4006,

        // CBP
        CB_MODEL = 0xcb00,
        CB_PREVIEW_PICTURE = 0xcb02,
        /// <summary>
        /// Members are not in numeric order: CB_POWER (0xcb0c) comes before CB_BOXNAME (0xcb03), so
        /// look codes up by value, not by position.
        /// </summary>
        CB_POWER = 0xcb0c,
        CB_BOXNAME = 0xcb03,
        CB_DATETIME = 0xcb1c,
        CB_VMEETING_START_SESSION = 0xcccb,
        CB_VMEETING_MODE = 0xccd7,
        CB_WEBCONFERENCE_SCREENSHARE = 0xcd0e,
        CB_SCREENSHARE_WINDOW = 0xcd18,

        // CBP + CBR
        CB_PASSWORD_TYPE = 0xcb51,
        CB_WINDOW_CONTROL = 0xcb28,
        CB_ANNOTATION_WHITEBOARD_PAINT = 0xcb8c,
        CB_ANNOTATION_WHITEBOARD_SETTING = 0xcb95,
        CB_ANNOTATION_WHITEBOARD_ACTION = 0xcb96,
        CB_ANNOTATION_PIN_STATUS = 0xcbce,
        CB_WINDOW_FREE = 0xcb8d,
        CB_WINDOW_START_PRIVATE = 0XCD28,

        // CBP + CBR + (CBC)
        CB_WINDOWS2 = 0xcbba,

        // CBP + CBR + (CBC) + CPM
        CB_WINDOWS3 = 0xcd42,

        CB_VIDEO_CONTROL = 0xcb2b,
        CB_AUDIO_CONTROL = 0xcba2,
        CB_VISUALIZER_CONTROL = 0xcb29,
        CB_BROWSER_CONTROL = 0xcb2a,
        CB_PDF_CONTROL = 0xcb4a,
        CB_OFFICE_CONTROL = 0xcb4b,
        CB_EVENT = 0xcb2d,
        CB_STREAMING_MODE = 0xcb20,
        CB_PRESENTATION_MODE = 0xcb38,
        CB_IMAGE_CONTROL = 0xcb39,
        CB_MIRRORING = 0xcb3b,
        CB_FILE_LIST = 0xcb3e,
        CB_REMOTE_PASSWORD = 0xcb41,
        CB_LOGIN = 0xcb42,              // CBPusb3.0
        CB_VCAST_START1 = 0xcb43,       // CBPusb3.0
        CB_VCAST_PASSWORD_MODE = 0xcc98,
        CB_VCAST_START2 = 0xcc99,
        CB_VCAST_PIN = 0xcc9a,

        CB_RTSP_STREAMING_MODE = 0xcbd5,

        CB_VISUALIZER_STATUS = 0xcb68,
        CB_VCAST = 0xcb86,
        CB_ACCESS_TOKEN = 0xcb8a,
        CB_WEBCONFERENCE = 0xcbb9,      // CBP+CBR third-generation
        CB_FIRMWARE_VERSION = 0xcb50,   // CBP+CBR
        CB_LOGIN_LEVEL = 0xcb55,
        CB_SERIAL_NUMBER = 0xcb60,      // CBP+CBR+CVB
        CB_MASTER_VOLUME = 0xcb56,
        CB_MASTER_MUTE = 0xcb58,
        CB_MIC_MUTE = 0xcb59,
        CB_OFFICE365 = 0xcc50,
        CB_OFFICE365_CONTROL = 0xcc51,
        CB_OFFICE365_LOCAL_ACCOUNT = 0xcd21,

        CB_PIN_STATUS = 0xcb91,
        CB_CONTENT_SOURCE = 0xcb90,
        CB_STATUS = 0xcd4b,
        CB_AUTHENTICATION = 0xcd43,
        /// <summary>
        /// Mixed-case hex such as 0XCcad is still 0xCCAD, because C# reads the 0X prefix and hex
        /// digits case-insensitively.
        /// </summary>
        CB_VIEWER_SUPPORT = 0XCcad,

        CB_MULTIPLE_EVENTS = 0xcca5,

        CB_POWER_DOWN_MODE = 0xccc7,

        CB_FILE_DOWNLOAD = 0xCCDB,
        CB_BROWSER_COOKIES = 0xCD3D,

        // CPP
        CB_START_WEBRTC_SCREENSHARE = 0xCD44,       // CBPv2.0
        CB_START_LOCAL_MEETING_ROOM = 0xCD45,       // CBPv2.0
        CB_CONNECTION_ID = 0xCD46,                  // CBPv2.0

        // CCP
        CB_SCREENSAVER_OFF = 0xCD00,
        CB_SCREENSAVER_STATE = 0xcc76,

        CB_ZOOM_SETTINGS = 0xCD49,
        CB_ZOOM_LOCAL_ACCOUNT_INFO = 0xCD54,
        CB_ZOOM_LOCAL_ACCOUNT_STATUS = 0xCD55,

        CB_CONTENT_PER_OUTPUT = 0xCd5d,
        CB_CONTROL_SCREEN_ENABLED = 0xCd5f,
        CB_START_APPLICATION = 0xCD60,
        CB_CONTROL_APPLICATION = 0xCD61,
        CB_APP_MULTIPLE_EVENTS = 0xcd6b,
        CB_APP_RECORDING = 0xcc25,
        /// <summary>
        /// Camera-back codes run consecutively from 0xCd70 to 0xCd72.
        /// </summary>
        CB_CAMERA_BACK_SESSION = 0xCd70,
        CB_CAMERA_BACK_FUNCTION = 0xCd71,
        CB_CAMERA_BACK_SESSION_ACTIVE = 0xCd72,
        CB_WEBCONFERENCE_APPLICATION_STATUS = 0xCD80,
        CB_SIMPLE_WINDOWS_BASIC_PRIVATE = 0xCd73,


        // VZ2
        VZ2_ZOOM = 0x420F,
        VZ2_MASTER_MUTE = 0x4444,
        VZ2_MASTER_VOLUME = 0x4445,
        VZ2_MICROPHONE_MUTE = 0x443D,

        // CVB
        CVB_CAMERA_SHUTTER = 0xBA03,
        CVB_CAMERA_PAN_TILT_MOVE = 0xBA0B,
        CVB_CAMERA_FRAMING_METHOD = 0xBA0C,
        CVB_CAMERA_FRAMING_TYPE = 0xBA0D,
        CVB_CAMERA_PTZ_PRESET = 0xBA13,
        CVB_CAMERA_PTZ_PRESET_STORE = 0xBA14,

        /// <summary>
        /// Sits at 0xBa22, apart from the 0xBA03 to 0xBA14 camera block.
        /// </summary>
        CVB_USB_MODE = 0xBa22,
    }
}
