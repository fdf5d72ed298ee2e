using NLog;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Models.RallaRen
{
    /// <summary>
    /// Extensive structure used to keep all the WMI command ids and parameters in one place.
    /// Allows to almost rely on compile-time errors rather than having primitive native types as parameter
    /// and integers as command ids in sources.
    /// </summary>
    public class Commands : ICommands
    {
        public static readonly NLog.Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the parser only when the transport already reported Ok, so an earlier transport
        /// error is never overwritten. On any failure, result keeps the value the caller passed in.
        /// </summary>
        public void Parse<T>(byte[] data, ref CommResults commResult, ref T result) where T : IDataParser, new()
        {
            if (commResult == CommResults.Ok)
            {
                try
                {
                    // A new instance is built for every call, so a parser never carries state from
                    // an earlier response.
                    T res = new T();
                    if (res.Parse(data))
                    {
                        result = res;
                    }
                    else
                    {
                        // A payload that arrives but fails to parse counts as a protocol error,
                        // not an application error.
                        commResult = CommResults.Err_Protocol;
                    }
                }
                catch (Exception)
                {
                    // Exceptions thrown inside a parser are caught and reported as
                    // Err_Application, so a malformed payload never throws to the caller.
                    commResult = CommResults.Err_Application;
                }
            }
        }


        // Below are actual commands


        /// <summary>
        /// Command 52000 (0xcb20).
        /// - Query streaming state.
        /// </summary>
        public CommResults GetStreamingMode(Device dev, out bool result) //0x0000=Off, 0x0001=On
        {
            // The out value is set first, so callers see false (Off) when the query fails.
            result = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(8, 52000, ref value);
            if (comRet == CommResults.Ok)
            result = value == 1 ? true : false;
            return comRet;
        }


        /// <summary>
        /// Command 52030 (0xcb3e),
        /// Query file list in specified path. Path is empty string for list of roots.
        /// </summary>
        public CommResults GetFileList(Device dev, string path, ref Collection<string> files)
        {
            m_logger.Trace($"{nameof(Commands)}.{nameof(GetFileList)}({path})");
            // Trailing whitespace is stripped before encoding. An empty path is sent as a
            // zero-length payload and asks for the list of roots.
            byte[] pathUTF8 = Encoding.UTF8.GetBytes(path.TrimEnd());
            byte[] data = [];
            // The list is replaced, not appended to, so a failed or empty query leaves the caller
            // with an empty list.
            files = [];

            CommResults commRes = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                8, 52030, pathUTF8, ref data);
            if (commRes == CommResults.Ok)
            {
                // The reply is read as UTF-8 JSON. Anything other than a non-empty array leaves
                // the list empty while still returning Ok.
                if (JsonNode.Parse(Encoding.UTF8.GetString(data)) is JsonArray arr
                    && arr.Count > 0)
                {
                    foreach (JsonNode node in arr)
                    {
                        // Only the "name" property of each array element is taken.
                        files.Add(node["name"].ToString());
                    }
                }
            }

            return commRes;
        }


        /// <summary>
        /// Command 52033 (0xcb41).
        /// Query web service password state. Some devices don't have a web service
        /// password yet, so this is only given if a password exists.
        /// </summary>
        public CommResults GetRemotePassword(Device dev, out bool loginRequired)
        {
            // The default is "no login required" when the query fails.
            loginRequired = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(8, 52033, ref value);
            if (comRet == CommResults.Ok)
            {
                loginRequired = value == 1 ? true : false;
            }

            return comRet;
        }


        /// <summary>
        /// Command 52034 (0xcb42).
        /// Do a login with remote password or web service password.
        /// </summary>
        public CommResults DoLoginCB(Device dev, byte[] password, AccessLevel accessLevel, byte[] PIN)
        {
            // Layout: [access level][password length][password bytes], then [PIN length][PIN
            // bytes] only when a PIN is given. Example: a 4-byte password with a 6-byte PIN gives
            // 2 + 4 + 1 + 6 = 13 bytes.
            byte[] parameter = new byte[2 + password.Length + (PIN != null && PIN.Length > 0 ? 1 + PIN.Length : 0)];
            parameter[0] = (byte)accessLevel;
            // The password length is stored in a single byte.
            parameter[1] = (byte)password.Length;
            password.CopyTo(parameter, 2);
           // A null or empty PIN adds no PIN length byte at all, not a zero length.
           if (PIN != null && PIN.Length != 0 && parameter.Length >= 2 + password.Length + 1 + PIN.Length)
           {
               parameter[2 + password.Length] = (byte)PIN.Length;
               PIN.CopyTo(parameter, 2 + password.Length + 1);
           }
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                9, 52034, parameter);
        }


        /// <summary>
        /// Command 52181 (0xcbd5).
        /// Query RTSP/RTP/ONVIF streaming state.
        /// </summary>
        public CommResults GetRTSPStreamingMode(Device dev, out bool result) //0x0000=Off, 0x0001=On
        {
            result = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(8, 52181, ref value);
            if (comRet == CommResults.Ok)
                result = value == 1 ? true : false;
            return comRet;
        }


        /// <summary>
        /// Command 52261 (0xcc25).
        /// Query whether app recording is active. This was added in version 1.20 but
        /// works fine even on older firmware.
        /// </summary>
        public CommResults GetAppRecording(Device dev, ref bool result)
        {
            // result is left unchanged on failure, unlike the out-parameter queries that reset to
            // false first.
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52261, ref value);
            if (comRet == CommResults.Ok)
            {
                result = value == 1 ? true : false;
            }

            return comRet;
        }

        /// <summary>
        /// Command 52397 (0xccad). Minimum version 1.35.
        /// Query whether viewer/client software is supported.
        /// </summary>
        public CommResults GetViewerSupport(Device dev, out bool result) //0x0000=Not supported, 0x0001=Supported
        {
            result = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(8, 52397, ref value);
            if (comRet == CommResults.Ok)
                result = value == 1 ? true : false;
            return comRet;
        }


        /// <summary>
        /// Command 52443 (0xccdb), minimum firmware version v1.37.
        /// Download a file and save it at the specified path.
        /// </summary>
        public CommResults GetFileDownload(Device dev, string srcFilename, string dstFilename)
        {
            // procName and baseMsg are built once so every log line of this call names both paths.
            string procName = $"{nameof(Commands)}.{nameof(GetFileDownload)}";
            string baseMsg = $"{procName}(Src: {srcFilename}, Dst: {dstFilename})";

            // First check if directory of destination filename really exists. In fact it shouldn't normally
            // happen, otherwise SaveFileDialog returned invalid file name to us.
            if (!Directory.Exists(Path.GetDirectoryName(dstFilename)))
            {
                m_logger.Error($"{baseMsg}: Destination directory does not exist");
                return CommResults.Err_Application;
            }

            // The source name is UTF-8 encoded with trailing whitespace removed.
            byte[] srcFilenameUTF8 = Encoding.UTF8.GetBytes(srcFilename.TrimEnd());
            byte[] fileContents = new byte[64];

            // Send request using non-interlocked channel, because rather big file chunks are transfered.
            // Use larger timeout because file transfers can take a while, special care must
            // be taken on interrupting the duration, however.
            CommResults commRes =
                dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                8, 52443, srcFilenameUTF8,
                Properties.Settings.Default.RallaRenFileTransferTimeout, ref fileContents, true);
            if (commRes == CommResults.Ok)
            {
                try
                {
                    // The file is written only after the whole transfer succeeded, so a failed
                    // transfer never leaves a partial file. An existing file is overwritten.
                    File.WriteAllBytes(dstFilename, fileContents);
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, $"{baseMsg}: Failed to save file");
                    // A failure while writing locally is reported as Err_Application, not as a
                    // communication error.
                    return CommResults.Err_Application;
                }
            }

            return commRes;
        }


        /// <summary>
        /// Command 51980 (0xcb0c). Supported since firmware version v1.32j.
        /// Get power state of the device display.
        /// </summary>
        public CommResults GetPower(Device dev, out bool isPowerOn, int timeout)
        {
            isPowerOn = false;
            int value = 0;
            // This query takes an explicit timeout and the extra true flag, unlike most other
            // queries here.
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 51980, timeout, ref value, true);
            if (comRet == CommResults.Ok)
            {
                isPowerOn = value == 1 ? true : false;
            }

            return comRet;
        }

        /// <summary>
        /// Command 52423 (0xccc7). Minimum firmware version v1.37.
        /// Get power down mode of the device.
        /// </summary>
        public CommResults GetPowerDownMode(Device dev, out PowerDownMode powerDownMode)
        {
            // PowerSaving is the value returned when the query fails.
            powerDownMode = PowerDownMode.PowerSaving;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52423, ref value);
            if (comRet == CommResults.Ok)
            {
                // Only the low byte of the reply is used, and it is not checked against the enum's
                // defined values.
                powerDownMode = (PowerDownMode)(byte)value;
            }

            return comRet;
        }

        /// <summary>
        /// Command 52304 (0xcc50). Minimum firmware version 1.48.
        /// Query status of Office 365 Teams. More information on Teams is available at
        /// https://docs.microsoft.com/en-us/microsoftteams/hardware-management-api.
        /// </summary>
        public CommResults GetTeamsStatus(Device dev, ref TeamsStatusInfo result)
        {
            // The reply is handed to TeamsStatusInfo's parser. result is replaced only when both
            // transport and parsing succeed.
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52304, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52153 (0xcbb9).
        /// Query whether WebRTC service is enabled.
        /// </summary>
        public CommResults GetWebRTC(Device dev, ref bool enabled)
        {
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52153, ref value);
            if (comRet == CommResults.Ok)
                enabled = value == 1 ? true : false;
            return comRet;
        }

        /// <summary>
        /// Command 52546 (0xcd42) / 52154 (0xcbba).
        /// Get the list of all windows defined in the MELNOTRO for all canvases.
        /// </summary>
        public CommResults GetWindows(Device dev, out MelnotroWindows result)
        {
            // result stays null unless both transport and parsing succeed.
            result = null;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(8,
                dev.FirmwareVersion.CompareTo("v1.52j") >= 0 ? (ushort)52546 : (ushort)52154, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }
        /// <summary>
        /// Command 52595 (0xcd73). Minimum version 1.52.
        /// Query last set window configuration. This configuration may still be applicable or be replaced by
        /// a scenario event. Format is based on V2 window type configuration.
        /// </summary>
        public CommResults GetSimpleWindowsBasicPrivate(Device dev, ref SimpleMelnotroWindows result)
        {
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52595, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 51970 (0xcb02).
        /// Get MELNOTRO preview picture. The actual data size of the picture can not be requested from WMI, it needs
        /// to be requested via UDP after.
        /// </summary>
        public CommResults GetPreviewWindow(Device dev, ushort preferredWidth, ushort preferredHeight, PictureType pictureType, PreviewSource sourceType, ref PreviewWindow result)
        {
            byte[] data = [];
            // Width and height are each sent big-endian in two bytes. Example: 1920 x 1080 gives
            // 07 80 04 38, followed by the picture type and the source type.
            byte[] param = {
                (byte)((preferredWidth & 0xff00) >> 8), (byte)(preferredWidth & 0xff),
                (byte)((preferredHeight & 0xff00) >> 8), (byte)(preferredHeight & 0xff),
                (byte)pictureType, (byte)sourceType
            };
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                8, 51970, param, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52573 (0xcd5d). Minimum version 1.52.
        /// Get all content of a specific output in the MELNOTRO class.
        /// </summary>
        public CommResults GetContentsPerOutput(Device dev, MelnotroOutput output, out ContentsPerOutput result)
        {
            // result is never null, even when the call is rejected or fails.
            result = new ContentsPerOutput();

            // EditMode is refused locally before anything is sent.
            if (output == MelnotroOutput.EditMode)
            {
                return CommResults.Err_NotSupported;
            }

            byte[] data = [];
            // The output is sent as a big-endian ushort, followed by a trailing 0x00 byte.
            byte[] param = {
                (byte)(((ushort)output & 0xff00) >> 8),
                (byte)((ushort)output & 0xff),
                0x00
            };
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                12, 52573, param, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52112 (0xcb90).
        /// Get Content Sources of the MELNOTRO class.
        /// </summary>
        public CommResults GetContentSources(Device dev, out ContentSources result)
        {
            // A default instance is returned when the query fails.
            result = new ContentSources();
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52112, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52008 (0xcb28).
        /// Send window control action.
        /// </summary>
        public CommResults SendWindowControlAction(Device dev, byte id, WindowControlAction state)
        {
            // Two bytes: window ID, then the action code.
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52008, parameter);
        }

        /// <summary>
        /// Command 52577 (0xcd61).
        /// Send application control action.
        /// </summary>
        public CommResults SendApplicationControlAction(Device dev, byte[] appId, WindowControlAction state)
        {
            // Layout: an 8-byte application ID followed by one action byte. appId must hold at
            // least 8 bytes, or Array.Copy throws. Any bytes beyond 8 are ignored.
            byte[] parameter = new byte[9];
            Array.Copy(appId, parameter, 8);
            parameter[8] = (byte)state;
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52577, parameter);
        }

        /// <summary>
        /// Command 52008 (0xcb28).
        /// Sets specific volume control state.
        /// </summary>
        public CommResults SetVolumeState(Device dev, byte id, MelnotroVolumeState state, byte parameter)
        {
            // This shares command 52008 with SendWindowControlAction; the extra third byte carries
            // the volume state's argument.
            byte[] parameterArr = { id, (byte)state, parameter };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52008, parameterArr);
        }

        /// <summary>
        /// Command 52520 (0xcd28).
        /// Start a window through private API by closing all other windows and creating this window.
        /// </summary>
        public CommResults StartWindowPrivate(Device dev, byte windowId, WindowType windowType, byte[] parameter,
                                              byte restricted = 0, byte[]? privateData = null, byte userId = 0)
        {
            // param[0]: Window ID
            // param[1]: Window Type
            // param[2,3]: Window Parameter Size
            // param[4,..n]: Window parameter
            // param[n+1]: Window Control Flags
            // param[n+2,..n]: Window parameter for apps
            // param[n+n+1]: User ID
            if (parameter.Length > 65535 || (privateData != null && privateData.Length > 65535))
            {
                return CommResults.Err_Protocol;
            }

            // A null privateData is encoded as a zero length, the same as an empty array.
            int privateDataLength = privateData != null ? privateData.Length : 0;
            int i = 0;
            // Size = 4 header bytes (ID, type, 2-byte length) + parameter + 3 (flags, 2-byte
            // private length) + privateData + 1 user ID byte. Example: 10 bytes of parameter and
            // no private data give 4 + 10 + 3 + 0 + 1 = 18 bytes.
            byte[] param = new byte[4 + parameter.Length + 3 + privateDataLength + 1];

            param[i++] = windowId;
            param[i++] = (byte)windowType;

            // Big-endian length. Example: 300 bytes is written as 0x01 0x2C.
            param[i++] = (byte)((parameter.Length & 0xff00)  >> 8);
            param[i++] = (byte)(parameter.Length & 0xff);
            if (parameter.Length > 0)
            {
                Array.Copy(parameter, 0, param, i, parameter.Length);
                i += parameter.Length;
            }

            // The restricted byte goes right after the parameter block, so its offset moves with
            // the parameter length.
            param[i++] = restricted;

            param[i++] = (byte)((privateDataLength & 0xff00) >> 8);
            param[i++] = (byte)(privateDataLength & 0xff);
            if (privateDataLength > 0)
            {
                Array.Copy(privateData, 0, param, i, privateDataLength);
                i += privateDataLength;
            }
            // The user ID is always the last byte, after the private data.
            param[i] = userId;

            // This command is sent with 2817 as the first argument, like the Teams/Zoom meeting
            // start.
            return dev.Connection.SendProt2CmdWithByteArrayParameter(2817, 52520, param);
        }
        /// <summary>
        /// Command 52576 (0xcd60).
        /// Creates a meeting for T30 G2 and T60 for application sharing on a target output (Canvas 1, Canvas 2).
        /// </summary>
        public CommResults StartAppMeeting(Device dev, MelnotroOutput targetOutput, WindowType windowType, byte[] parameter,
                                           byte restricted = 0, byte[]? privateData = null)
        {
            // Same two-byte length limit as StartWindowPrivate.
            if (parameter.Length > 65535 || (privateData != null && privateData.Length > 65535))
            {
                return CommResults.Err_Protocol;
            }

            byte[] param;
            // Web conference and Teams/Zoom meetings use different payload layouts and are sent
            // with different first arguments (13 versus 2817).
            if (windowType == WindowType.Webconference)
            {
                param = PrepareParamWebRTC(targetOutput, windowType, parameter, restricted);
                return dev.Connection.SendProt2CmdWithByteArrayParameter(13, 52576, param);
            }
            else if (windowType == WindowType.Office365Teams || windowType == WindowType.ZoomWebconference)
            {
                param = PrepareParamTeamsZoom(targetOutput, windowType, parameter, restricted, privateData);
                return dev.Connection.SendProt2CmdWithByteArrayParameter(2817, 52576, param);
            }

            // Any other window type is refused without contacting the device.
            m_logger.Error($"{nameof(Commands)}.{nameof(StartAppMeeting)}: Invalid session windowType ({windowType})");
            return CommResults.Err_Protocol;
        }
        private static byte[] PrepareParamWebRTC(MelnotroOutput targetOutput, WindowType windowType, byte[] parameter, byte restricted)
        {
            int i = 0;
            // 15 fixed bytes: 2 output + 8 handle + 1 replace + 1 flags + 1 type + 2 length. Add
            // the parameter and one trailing user ID byte. Example: a 20-byte parameter gives 36
            // bytes.
            byte[] param = new byte[15 + parameter.Length + 1];

            // set requested surface
            param[i++] = (byte)(((ushort)targetOutput & 0xff00) >> 8); // (output >> 8) & 0xff,
            param[i++] = (byte)((ushort)targetOutput & 0xff); // output & 0xff,

            // 8 bytes reserved for window handle
            Array.Fill<byte>(param, 0x00, i, 8);
            // The handle slot stays zero; new byte arrays are already zeroed, so Fill only makes
            // that explicit.
            i += 8;

            // set invalid windowNumberToReplace
            param[i++] = 0xff;

            // set window flags
            param[i++] = restricted;

            // set window type
            param[i++] = (byte)windowType;

            // set window parameter
            param[i++] = (byte)((parameter.Length & 0xff00) >> 8);
            param[i++] = (byte)(parameter.Length & 0xff);
            if (parameter.Length > 0)
            {
                Array.Copy(parameter, 0, param, i, parameter.Length);
                i += parameter.Length;
            }

            // set user id
            param[i++] = 0x01;

            return param;
        }
        private static byte[] PrepareParamTeamsZoom(MelnotroOutput targetOutput, WindowType windowType, byte[] parameter, byte restricted, byte[]? privateData)
        {
            int i = 0;
            int privateDataLength = privateData != null ? privateData.Length : 0;
            // 16 fixed bytes: the same 15 as the WebRTC layout plus one extra byte before the
            // parameter length. Then the parameter and a 2-byte private-data length, with no user
            // ID byte. Example: a 20-byte parameter and 4 bytes of private data give 16 + 20 + 2 +
            // 4 = 42.
            byte[] param = new byte[16 + parameter.Length + 2 + privateDataLength];

            // set requested surface
            param[i++] = (byte)(((ushort)targetOutput & 0xff00) >> 8); // (output >> 8) & 0xff,
            param[i++] = (byte)((ushort)targetOutput & 0xff); // output & 0xff,

            // 8 bytes reserved for window handle
            Array.Fill<byte>(param, 0x00, i, 8);
            i += 8;

            // set invalid windowNumberToReplace
            param[i++] = 0xff;

            // set window flags
            param[i++] = restricted;

            // set window type
            param[i++] = (byte)windowType;

            // set window parameter
            param[i++] = 0x01;

            // set window parameter
            param[i++] = (byte)((parameter.Length & 0xff00) >> 8);
            param[i++] = (byte)(parameter.Length & 0xff);
            if (parameter.Length > 0)
            {
                Array.Copy(parameter, 0, param, i, parameter.Length);
                i += parameter.Length;
            }

            // set private data
            param[i++] = (byte)((privateDataLength & 0xff00) >> 8);
            param[i++] = (byte)(privateDataLength & 0xff);
            if (privateDataLength > 0)
            {
                Array.Copy(privateData, 0, param, i, privateDataLength);
            }

            return param;
        }

        /// <summary>
        /// Command 52106 (0xcb8a).
        /// Get access token of MELNOTRO class.
        /// </summary>
        public CommResults GetAccessToken(Device dev, ref CBAccessToken result)
        {
            // result is replaced only when both transport and parsing succeed.
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52106, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52106 (0xcb8a).
        /// Sets new token for voting with CoExperience.
        /// </summary>
        public CommResults SetAccessToken(Device dev, CBAccessToken token)
        {
            // The token's own ToByteArray decides the wire format.
            byte[] tokenBytes = token.ToByteArray();
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                9, 52106, tokenBytes);
        }

        /// <summary>
        /// Command 52305 (0xcc51).
        /// Send Office 365 Teams control action.
        /// </summary>
        public CommResults SendOffice365ControlAction(Device dev, byte windowId, Office365ControlAction action, string url = "")
        {
            // The two-byte header is window ID and action. Only action 0 carries a URL after it.
            byte[] parameter = { windowId, (byte)action };
            if ((byte)action == 0) // LoadStartPage
            {
                // For action 0 a URL is required. An empty or null URL is refused locally with
                // Err_Application.
                if (!string.IsNullOrEmpty(url))
                {
                    // The URL is ASCII encoded with no length prefix; its length is implied by the
                    // end of the payload.
                    byte[] urlBytes = Encoding.ASCII.GetBytes(url);
                    Array.Resize(ref parameter, parameter.Length + urlBytes.Length);
                    Array.Copy(urlBytes, 0, parameter, 2, urlBytes.Length);
                }
                else
                {
                    return CommResults.Err_Application;
                }
            }
            return dev.Connection.SendProt2CmdWithByteArrayParameter(13, 52305, parameter);
        }

        /// <summary>
        /// Command 52504 (0xcd18). Minimum firmware version v1.47.
        /// Sets ScreenShareWindow visibility.
        public CommResults SetScreenshareWindow(Device dev, bool show)
        {
            // Visibility is sent as one byte: 1 shown, 0 hidden.
            return dev.Connection.SendProt2CmdWithByteParameter(9, 52504, (byte)(show ? 1 : 0));
        }
        /// <summary> 
        /// Command 52504 (0xcd18). Minimum firmware version v1.47.
        /// Queries ScreenShareWindow visibility.
        public CommResults GetScreenshareWindow(Device dev, ref bool visible)
        {
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52504, ref value);
            if (comRet == CommResults.Ok)
            {
                // visible is left unchanged on failure.
                visible = value == 1 ? true : false;
            }
            return comRet;
        }

        /// <summary>
        /// Command 52011 (0xcb2b).
        /// Send video control action.
        /// </summary>
        public CommResults SendVideoControlAction(Device dev, byte id, VideoControlAction action)
        {
            byte[] parameter = { id, (byte)action };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52011, parameter);
        }

        /// <summary>
        /// Command 52011 (0xcb2b).
        /// Set child progress.
        /// </summary>
        public CommResults SetVideoPosition(Device dev, byte id, int progress)
        {
            // The progress value is sent as four big-endian bytes after the ID and action.
            // Example: 70000 gives 00 01 11 70.
            byte[] parameter = { id, (byte)VideoControlAction.SetProgressValue, (byte)((progress & 0xff000000) >> 24), (byte)((progress & 0xff0000) >> 16), (byte)((progress & 0xff00) >> 8), (byte)(progress & 0xff) };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52011, parameter);
        }

        /// <summary>
        /// Command 52130 (0xcba2).
        /// Send audio control action.
        /// </summary>
        public CommResults SendAudioControlAction(Device dev, byte id, AudioControlAction state)
        {
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52130, parameter);
        }

        /// <summary>
        /// Command 52130 (0xcba2).
        /// Set child progress.
        /// </summary>
        public CommResults SetAudioPosition(Device dev, byte id, int progress)
        {
            // Same four-byte big-endian progress encoding as SetVideoPosition, on the audio
            // command.
            byte[] parameter = { id, (byte)AudioControlAction.SetProgressValue, (byte)((progress & 0xff000000) >> 24), (byte)((progress & 0xff0000) >> 16), (byte)((progress & 0xff00) >> 8), (byte)(progress & 0xff) };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52130, parameter);
        }

        /// <summary>
        /// Command 52010 (0xcb2a).
        /// Send browser control action.
        /// </summary>
        public CommResults SendBrowserControlAction(Device dev, byte id, BrowserControlAction state)
        {
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52010, parameter);
        }

        /// <summary>
        /// Command 52010 (0xcb2a).
        /// Sets a URL or Search string in Browser.
        /// </summary>
        public CommResults SetBrowserUrlOrSearch(Device dev, byte id, string url)
        {
            byte[] parameter = { id, (byte)BrowserControlAction.Navigate }; 
            // The string is ASCII encoded, so characters outside ASCII become '?'.
            byte[] urlBytes = Encoding.ASCII.GetBytes(url);
            // The URL is cut to at most 512 bytes; longer input is truncated silently instead of
            // being rejected.
            int safeLength = urlBytes.Length <= 512 ? urlBytes.Length : 512; // sanity check
            Array.Resize(ref parameter, parameter.Length + safeLength);
            Array.Copy(urlBytes, 0, parameter, 2, safeLength);
            return dev.Connection.SendProt2CmdWithByteArrayParameter(13, 52010, parameter);
        }

        /// <summary>
        /// Command 52009 (0xcb29).
        /// Send visualizer zoom control action.
        /// </summary>
        public CommResults SendVisualizerZoomFocusControlAction(Device dev, byte id, VisualizerZoomFocusControlAction state, ushort speed)
        {
            // Speed is clamped to 15. A larger value is lowered, not rejected.
            if (speed > 15)
            {
                speed = 15;
            }

            // Speed is still sent as two big-endian bytes, so the high byte is always 0 after the
            // clamp.
            byte[] parameter = { id, (byte)state, (byte)((speed & 0xff00) >> 8), (byte)(speed & 0xff) };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                9, 52009, parameter);
        }

        /// <summary>
        /// Command 52009 (0xcb29).
        /// Send visualizer control action.
        /// </summary>
        public CommResults SendVisualizerControlAction(Device dev, byte id, VisualizerControlAction state)
        {
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52009, parameter);
        }

        /// <summary>
        /// Command 52072 (0xcb68).
        /// Request visualizer features.
        /// </summary>
        public CommResults GetVisualizerStatus(Device dev, ref VisualizerStatus result)
        {
            // result is replaced only when both transport and parsing succeed.
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52072, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52025 (0xcb39).
        /// Send image control action.
        /// </summary>
        public CommResults SendImageControlAction(Device dev, byte id, ImageControlAction state)
        {
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52025, parameter);
        }

        /// <summary>
        /// Command 52042 (0xcb4a).
        /// Send PDF control action.
        /// </summary>
        public CommResults SendPdfControlAction(Device dev, byte id, PdfControlAction state)
        {
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52042, parameter);
        }

        /// <summary>
        /// Command 52043 (0xcb4b).
        /// Send Office control action.
        /// </summary>
        public CommResults SendOfficeControlAction(Device dev, byte id, OfficeControlAction state)
        {
            byte[] parameter = { id, (byte)state };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52043, parameter);
        }

        /// <summary>
        /// Command 52389 (0xcca5).
        /// Send multiple input events in one command.
        /// </summary>
        public CommResults SendMultipleEvents(Device dev, IInputEvent[] events)
        {
            // Every event gets a fixed slot of 1 + WindowInputEvent.Size bytes. The first byte is
            // the event's actual length; any unused tail stays zero. Example: with Size 10, three
            // events take 33 bytes.
            byte sizePerEvent = (byte)(1 + WindowInputEvent.Size);
            // An empty events array sends an empty payload.
            byte[] parameter = new byte[sizePerEvent * events.Length];
            for (var i = 0; i < events.Length; ++i)
            {
                byte[] inputEvent = events[i].ToByteArray();
                int offset = i * sizePerEvent;
                parameter[offset] = (byte)inputEvent.Length;
                // An event longer than the slot overruns into the next slot, or throws on the last
                // one, so events must not exceed the slot size.
                Array.Copy(inputEvent, 0, parameter, offset + 1, inputEvent.Length);
            }
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52389, parameter);
        }

        /// <summary>
        /// Command 52587 (0xcd6b).
        /// Send multiple app events in one command.
        /// </summary>
        public CommResults SendAppMultipleEvents(Device dev, IInputEvent[] events)
        {
            // Same fixed-slot layout as SendMultipleEvents, sized by ContentInputEvent.Size
            // instead.
            byte sizePerEvent = (byte)(1 + ContentInputEvent.Size);
            byte[] parameter = new byte[sizePerEvent * events.Length];
            for (var i = 0; i < events.Length; ++i)
            {
                byte[] inputEvent = events[i].ToByteArray();
                int offset = i * sizePerEvent;
                parameter[offset] = (byte)inputEvent.Length;
                Array.Copy(inputEvent, 0, parameter, offset + 1, inputEvent.Length);
            }
            return dev.Connection.SendProt2CmdWithByteArrayParameter(
                13, 52587, parameter);
        }

        /// <summary>
        /// Command 52108 (0xcb8c).
        /// Sends different painting events to Annotation Whiteboard.
        /// </summary>
        public CommResults SendAnnotationWhiteboardPaintAction(Device dev, PaintAction action, byte plane, ushort xPosition, ushort yPosition)
        {
            // Coordinates are sent as big-endian ushorts after the action and plane bytes.
            byte[] parameter = { (byte)action, plane, (byte)((xPosition & 0xff00) >> 8), (byte)(xPosition &0xff), (byte)((yPosition & 0xff00) >> 8), (byte)(yPosition & 0xff) };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52108, parameter);
        }

        /// <summary>
        /// Command 52118 (0xcb96).
        /// Trigger Annotation Whiteboard functions - without clientId.
        /// </summary>
        public CommResults SendAnnotationWhiteboardAction(Device dev, byte plane, AnnotationWhiteboardAction action)
        {
            byte[] parameter = { plane, (byte)action };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52118, parameter);
        }

        /// <summary>
        /// Command 52118 (0xcb96).
        /// Trigger Annotation Whiteboard functions - with clientId.
        /// </summary>
        public CommResults SendAnnotationWhiteboardAction(Device dev, byte plane, AnnotationWhiteboardAction action, ulong clientId)
        {
            // The client ID is appended as eight big-endian bytes, making 10 bytes in total.
            byte[] parameter = { plane, (byte)action, (byte)((clientId & 0xff00000000000000) >> 56),
                                                      (byte)((clientId & 0xff000000000000) >> 48),
                                                      (byte)((clientId & 0xff0000000000) >> 40),
                                                      (byte)((clientId & 0xff00000000) >> 32),
                                                      (byte)((clientId & 0xff000000) >> 24),
                                                      (byte)((clientId & 0xff0000) >> 16),
                                                      (byte)((clientId & 0xff00) >> 8),
                                                      (byte)((clientId & 0xff)), };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52118, parameter);
        }

        /// <summary>
        /// Command 52117 (0xcb95).
        /// Sets Annotation Whiteboard settings with two colors and a pen size.
        /// </summary>
        public CommResults SetAnnotationWhiteboardSettings(Device dev, byte id, AnnotationWhiteboardTool tool, byte red, byte green, byte blue, byte alpha, byte penSize)
        {
            // Seven bytes: ID, tool, RGBA colour, then pen size.
            byte[] parameter = { id, (byte)tool, red, green, blue, alpha, penSize };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(13, 52117, parameter);
        }

        /// <summary>
        /// Command 52494 (0xcd0e).
        /// Get ScreenShare status of Webconference app.
        /// </summary>
        public CommResults GetWebconferenceScreenshare(Device dev, out bool isActive)
        {
            isActive = false;

            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(8,
                52494, ref data);

            if (comRet == CommResults.Ok)
            {
                // An Ok reply with an empty payload is turned into a protocol error. Only a first
                // byte equal to 1 counts as active.
                if (data.Length >= 1)
                {
                    isActive = data[0] == 1;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52049 (0xcb51).
        /// Query password type.
        /// </summary>
        public CommResults GetPasswordType(Device dev, out PasswordType passwordType)
        {
            passwordType = PasswordType.Password;

            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(8,
                52049, ref value);
            if (comRet == CommResults.Ok)
            {
                // The low byte is cast without a range check.
                passwordType = (PasswordType)(byte)value;
            }

            return comRet;
        }

        /// <summary>
        /// Command 52113 (0xcb91).
        /// Sets PIN code / access code visibility.
        /// </summary>
        public CommResults SetPINStatus(Device dev, bool showPIN)
        {
            // Visibility is sent as one byte: 1 shown, 0 hidden.
            return showPIN ? dev.Connection.SendProt2CmdWithByteParameter(9, 52113, 1)
                           : dev.Connection.SendProt2CmdWithByteParameter(9, 52113, 0);
        }

        /// <summary>
        /// Command 52439 (0xccd7). Minimum firmware version v1.49.
        /// Get state whether vMeeting service is enabled.
        public CommResults GetvMeetingMode(Device dev, ref bool enabled)
        {
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52439, ref value);
            if (comRet == CommResults.Ok)
                enabled = value == 1 ? true : false;
            return comRet;
        }

        /// <summary>
        /// Command 52427 (0xcccb). Minimum firmware version v1.49.
        /// Get current vMeeting session ID.
        public CommResults GetvMeetingStartSession(Device dev, ref byte[] sessionId)
        {
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52427, ref data);
            if (comRet == CommResults.Ok)
            {
                // The caller's array is reused when its length already matches. Otherwise it is
                // resized, or replaced by an empty array when the reply is empty.
                if (data.Length != sessionId.Length)
                {
                    if (data.Length != 0)
                    {
                        Array.Resize(ref sessionId, data.Length);
                    }
                    else
                    {
                        sessionId = [];
                    }
                }

                if (sessionId.Length > 0)
                {
                    // After the resize, sessionId has the same length as data, so the copy takes
                    // the whole reply.
                    Array.Copy(data, 0, sessionId, 0, sessionId.Length);
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52053 (0xcb55).
        /// Get Login Level of current session.
        /// </summary>
        public CommResults GetLoginLevel(Device dev, out AccessLevel level)
        {
            // None is returned whenever the query fails or the value is unknown.
            level = AccessLevel.None;

            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(8,
                52053, ref value);
            if (comRet == CommResults.Ok)
            {
                // Enum.IsDefined throws when given a value of a different type than the enum's
                // underlying type. This relies on AccessLevel being byte-backed. Values outside
                // the enum become Err_Protocol.
                if (Enum.IsDefined(typeof(AccessLevel), (byte)value))
                {
                    level = (AccessLevel)(byte)value;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52541 (0xcd3d).
        /// Get cookie storage on the device.
        /// </summary>
        public CommResults GetCookies(Device dev, byte id, ref JsonObject cookies)
        {
            byte[] param = { id };
            byte[] result = [];

            CommResults comRes = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                8, 52541, param, ref result);
            if (comRes == CommResults.Ok)
            {
                try
                {
                    // The reply is read as ASCII JSON and must be an object. An array, invalid
                    // text or a JSON null all throw inside the try and end as Err_Protocol;
                    // cookies is then left unchanged.
                    string json = Encoding.ASCII.GetString(result);
                    cookies = JsonNode.Parse(json).AsObject();
                }
                catch (Exception ex)
                {
                    comRes = CommResults.Err_Protocol;
                }
            }

            return comRes;
        }

        /// <summary>
        /// Command 52549 (0xcd45).
        /// Start Customer Defined Room (previously started via Display Agent VI and Display Management).
        /// </summary>
        public CommResults StartLocalMeetingRoom(Device dev, byte id, WindowType meetingType)
        {
            // Only Zoom and Teams rooms can be started. Other types are refused without contacting
            // the device.
            if (meetingType != WindowType.ZoomWebconference && meetingType != WindowType.Office365Teams)
            {
                return CommResults.Err_Application;
            }

            byte[] param = { id, (byte)meetingType };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52549, param);
        }

        /// <summary>
        /// Command 52547 (0xcd43).
        /// Start authentication session, returns challenge codes for the host.
        /// </summary>
        public CommResults StartAuthentication(Device dev, byte[] appHash, byte[] cNonce,
                                               ref byte[] cbHash, ref byte[] sNonce)
        {
            // Both outputs are reset first, so they are empty on every failure path.
            cbHash = [];
            sNonce = [];

            // validate parameters, inputs have 16 bytes in fixed length
            if (appHash.Length != 16 || cNonce.Length != 16)
            {
                return CommResults.Err_Application;
            }

            byte[] data = new byte[appHash.Length + cNonce.Length];
            Array.Copy(appHash, 0, data, 0, appHash.Length);
            Array.Copy(cNonce, 0, data, appHash.Length, cNonce.Length);

            byte[] result = [];
            CommResults comRes = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                9, 52547, data, ref result);
            if (comRes == CommResults.Ok)
            {
                // The reply must hold at least 32 bytes: bytes 0-15 are cbHash and bytes 16-31 are
                // sNonce. Anything after that is ignored.
                if (result.Length >= data.Length)
                {
                    Array.Resize(ref cbHash, appHash.Length);
                    Array.Copy(result, 0, cbHash, 0, cbHash.Length);

                    Array.Resize(ref sNonce, cNonce.Length);
                    Array.Copy(result, appHash.Length, sNonce, 0, sNonce.Length);
                }
                else
                {
                    comRes = CommResults.Err_Protocol;
                }
            }

            return comRes;
        }

        /// <summary>
        /// Command 52550 (0xcd46). Minimum version v1.52j.
        /// Queries the current connection ID of P2P connection with a guest.
        /// </summary>
        public CommResults GetConnectionID(Device dev, ref byte[] connectionID)
        {
            // An empty ID is returned on failure.
            connectionID = [];

            byte[] data = [];
            CommResults comRes = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52550, ref data);
            if (comRes == CommResults.Ok)
            {
                // This is a copy of the reply, so the caller does not share the transport buffer.
                Array.Resize(ref connectionID, data.Length);
                data.CopyTo(connectionID, 0);
            }

            return comRes;
        }

        /// <summary>
        /// Command 52553 (0xcd49). Minimum version 1.54.
        /// Get available Zoom settings on the device.
        /// </summary>
        public CommResults GetZoomSettings(Device dev, out ZoomSettings result)
        {
            // result stays null unless both transport and parsing succeed.
            result = null;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52553, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52555 (0xcd4b). Minimum version 1.54.
        /// Get status of MELNOTRO class.
        /// </summary>
        public CommResults GetMelnotroStatus(Device dev, out MelnotroStatus result)
        {
            // result stays null unless both transport and parsing succeed.
            result = null;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52555, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52608 (0xcd80).
        /// Get status of Webconference App (Meeting Assistant).
        /// </summary>
        public CommResults GetWebconferenceAppStatus(Device dev, out WebconferenceAppStatus result)
        {
            // result stays null unless both transport and parsing succeed.
            result = null;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52608, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52548 (0xcd44).
        /// Start Webconference App (Meeting Assistant) screen share mode.
        /// </summary>
        public CommResults StartWebRTCScreenshare(Device dev, StartWebRTCScreenshareAction action)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(9, 52548, (byte)action);
        }

        /// <summary>
        /// Command 52013 (0xcb2d). Minimum version 1.54.
        /// Send event.
        /// </summary>
        public CommResults SendEvent(Device dev, WindowInputEvent evt)
        {
            // The event's own ToByteArray defines the payload.
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52013, evt.ToByteArray());
        }

        /// <summary>
        /// Command 52513 (0xcd21).
        /// Query whether a local Office 365 account is enabled.
        /// </summary>
        public CommResults GetOffice365LocalAccount(Device dev, out bool enabled)
        {
            enabled = false;

            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52513, ref data);
            if (comRet == CommResults.Ok)
            {
                // An Ok reply with an empty payload is turned into a protocol error.
                if (data.Length >= 1)
                {
                    enabled = data[0] == 1;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52565 (0xcd55).
        /// Query login state of the local Zoom account.
        /// </summary>
        public CommResults GetZoomLocalAccountStatus(Device dev, out ZoomLoginState loginState)
        {
            loginState = ZoomLoginState.Undefined;

            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52565, ref value);
            if (comRet == CommResults.Ok)
            {
                // Relies on ZoomLoginState being byte-backed for the IsDefined check. Unknown
                // values become Err_Protocol.
                if (Enum.IsDefined(typeof(ZoomLoginState), (byte)value))
                {
                    loginState = (ZoomLoginState)(byte)value;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52564 (0xcd54).
        /// Get information on the local Zoom account.
        /// </summary>
        public CommResults GetZoomLocalAccountInfo(Device dev, out ZoomAccountInfo result)
        {
            result = null;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52564, ref data);
            Parse(data, ref comRet, ref result);
            return comRet;
        }

        /// <summary>
        /// Command 52024 (0xcb38) / 52027 (0xcb3b).
        /// Query presentation mode and, in lecture mode, whether the mirror source is open.
        /// </summary>
        public CommResults GetPresentationMode(Device dev, out PresentationMode mode, out bool isMirrorSourceOpen)
        {
            // Meeting mode and a closed mirror source are the defaults reported on failure.
            mode = PresentationMode.Meeting;
            isMirrorSourceOpen = false;

            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52024, ref data);
            if (comRet == CommResults.Ok)
            {
                // The first byte must be a defined PresentationMode; otherwise the call reports
                // Err_Protocol.
                if (data.Length >= 1 && Enum.IsDefined(typeof(PresentationMode), data[0]))
                {
                    mode = (PresentationMode)data[0];
                    // The mirror state is only queried in lecture mode. In other modes
                    // isMirrorSourceOpen stays false and only one command is sent.
                    if (mode == PresentationMode.Lecture)
                    {
                        data = [];
                        // The second query's result replaces comRet, so a failure here is returned
                        // even though mode was already set.
                        comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                            8, 52027, ref data);
                        if (comRet == CommResults.Ok)
                        {
                            if (data.Length >= 1)
                            {
                                isMirrorSourceOpen = data[0] == 1;
                            }
                            else
                            {
                                comRet = CommResults.Err_Protocol;
                            }
                        }
                    }
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52027 (0xcb3b).
        /// Enables or disables mirroring.
        /// </summary>
        public CommResults SetMirroring(Device dev, bool enable)
        {
            // Mirroring is sent as one byte: 1 enable, 0 disable.
            byte value = (byte)(enable ? 1 : 0);
            return dev.Connection.SendProt2CmdWithByteParameter(9, 52027, value);
        }

        /// <summary>
        /// Command 52102 (0xcb86).
        /// Query whether vCast is enabled.
        /// </summary>
        public CommResults GetvCastEnabled(Device dev, out bool enabled)
        {
            enabled = false;

            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52102, ref data);
            if (comRet == CommResults.Ok)
            {
                // An Ok reply with an empty payload is turned into a protocol error.
                if (data.Length >= 1)
                {
                    enabled = data[0] == 1;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52376 (0xcc98).
        /// Query vCast password mode. In PIN mode, command 52378 (0xcc9a) is sent with value 2.
        /// </summary>
        public CommResults GetvCastPasswordMode(Device dev, out VCastPasswordMode mode)
        {
            mode = VCastPasswordMode.None;

            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52376, ref data);
            if (comRet == CommResults.Ok)
            {
                // The first byte must be a defined VCastPasswordMode.
                if (data.Length >= 1 && Enum.IsDefined(typeof(VCastPasswordMode), data[0]))
                {
                    mode = (VCastPasswordMode)data[0];
                    if (mode == VCastPasswordMode.PIN)
                    {
                        // In PIN mode, a follow-up set command with value 2 is sent. Its result
                        // becomes the return value, so a failed send is reported even though mode
                        // was read.
                        comRet = dev.Connection.SendProt2CmdWithByteParameter(9, 52378, 2);
                    }
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52109 (0xcb8d).
        /// Query whether a free window is available.
        /// </summary>
        public CommResults GetWindowFree(Device dev, out bool isFreeWindowAvailable)
        {
            isFreeWindowAvailable = false;

            byte[] data = [];
            CommResults comRet;
            // Devices in BYOD endless-window mode expect an extra parameter byte 0 with this
            // query; other devices get no parameter.
            if (dev.SupportsBYODEndlessWindowMode)
            {
                comRet = dev.Connection.SendProt2CmdWithByteParamWithByteArrayReturn(
                    8, 52109, 0, ref data);
            }
            else
            {
                comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                    8, 52109, ref data);
            }

            if (comRet == CommResults.Ok)
            {
                // An Ok reply with an empty payload is turned into a protocol error.
                if (data.Length >= 1)
                {
                    isFreeWindowAvailable = data[0] == 1;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52377 (0xcc99) / 52035 (0xcb43).
        /// Start vCast with a display name, including the PIN where the device supports it.
        /// </summary>
        public CommResults StartvCast(Device dev, string displayName, string pin)
        {
            // The PIN-capable command takes precedence when both capabilities are present.
            if (dev.SupportsvCastPIN)
            {
                byte[] pinBytes = Encoding.ASCII.GetBytes(pin);
                byte[] nameBytes = Encoding.UTF8.GetBytes(displayName);
                // The display name is limited to 63 UTF-8 bytes. It is truncated through the
                // helper so the cut follows the UTF-8 byte limit.
                if (nameBytes.Length > FormatHelper.MAX_DISPLAY_NAME_LENGTH)
                {
                    string truncatedName = FormatHelper.TruncateToUTF8ByteLimit(displayName, FormatHelper.MAX_DISPLAY_NAME_LENGTH);
                    nameBytes = Encoding.UTF8.GetBytes(truncatedName);
                }

                // Layout: [PIN length][PIN][name length][name]. Example: a 4-digit PIN and a
                // 10-byte name give 1 + 4 + 1 + 10 = 16 bytes.
                byte[] param = new byte[1 + pinBytes.Length + 1 + nameBytes.Length];
                param[0] = (byte)pinBytes.Length;
                Array.Copy(pinBytes, 0, param, 1, pinBytes.Length);
                param[1 + pinBytes.Length] = (byte)nameBytes.Length;
                Array.Copy(nameBytes, 0, param, 2 + pinBytes.Length, nameBytes.Length);
                return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52377, param);
            }

            if (dev.SupportsvCast)
            {
                byte[] nameBytes = Encoding.UTF8.GetBytes(displayName);
                // The older command sends the raw UTF-8 name with no length byte and no
                // truncation.
                return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 52035, nameBytes);
            }

            // Devices with neither capability are refused locally.
            return CommResults.Err_Application;
        }

        /// <summary>
        /// Command 52592 (0xcd70).
        /// Create a WebRTC session with the given offer, returns the session ID.
        /// </summary>
        public CommResults CreateWebRTCSession(Device dev, string offer, out ulong sessionId)
        {
            sessionId = 0;

            byte[] offerBytes = Encoding.UTF8.GetBytes(offer);
            // Layout: 0x01, then the offer's UTF-8 byte length as a big-endian ushort, then the
            // offer.
            byte[] param = new byte[3 + offerBytes.Length];
            param[0] = 0x01;
            param[1] = (byte)((offerBytes.Length & 0xff00) >> 8);
            param[2] = (byte)(offerBytes.Length & 0xff);
            Array.Copy(offerBytes, 0, param, 3, offerBytes.Length);

            byte[] result = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                13, 52592, param, ref result);
            if (comRet == CommResults.Ok)
            {
                // The reply must be exactly 8 bytes. It is read as a big-endian ulong. Example: 00
                // 00 00 00 00 00 01 02 gives 258.
                if (result.Length == 8)
                {
                    sessionId = ((ulong)result[0] << 56) + ((ulong)result[1] << 48) + ((ulong)result[2] << 40) + ((ulong)result[3] << 32)
                              + ((ulong)result[4] << 24) + ((ulong)result[5] << 16) + ((ulong)result[6] << 8) + result[7];
                }
                else
                {
                    m_logger.Error($"{nameof(Commands)}.{nameof(CreateWebRTCSession)}: Invalid session ID length ({result.Length} != 8)");
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 52592 (0xcd70).
        /// Stop the WebRTC session.
        /// </summary>
        public CommResults StopWebRTCSession(Device dev)
        {
            // A fixed payload on the same command as session creation. It is sent on the same 13
            // path, and the reply is discarded.
            byte[] param = { 0x00, 0x00, 0x02, 0x00, 0x00 };
            byte[] result = [];
            return dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                13, 52592, param, ref result);
        }

        /// <summary>
        /// Command 52592 (0xcd70).
        /// Get the WebRTC answer for a session.
        /// </summary>
        public CommResults GetWebRTCAnswer(Device dev, ulong sessionId, out string answer)
        {
            answer = string.Empty;

            // The session ID is sent as eight big-endian bytes, the same order in which
            // CreateWebRTCSession reads it.
            byte[] param = { (byte)((sessionId & 0xff00000000000000) >> 56),
                             (byte)((sessionId & 0xff000000000000) >> 48),
                             (byte)((sessionId & 0xff0000000000) >> 40),
                             (byte)((sessionId & 0xff00000000) >> 32),
                             (byte)((sessionId & 0xff000000) >> 24),
                             (byte)((sessionId & 0xff0000) >> 16),
                             (byte)((sessionId & 0xff00) >> 8),
                             (byte)(sessionId & 0xff) };
            byte[] result = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayParamWithByteArrayReturn(
                8, 52592, param, ref result);
            if (comRet == CommResults.Ok)
            {
                // The reply is read as UTF-8. An empty reply yields an empty answer with Ok.
                answer = Encoding.UTF8.GetString(result);
            }

            return comRet;
        }

        /// <summary>
        /// Command 52593 (0xcd71). Minimum version 1.54.
        /// Get if Camera Back function is enabled.
        public CommResults GetCameraBackFunctionEnabled(Device dev, out bool enabled)
        {
            enabled = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
               8, 52593, ref value);
            if (comRet == CommResults.Ok)
                enabled = value == 1 ? true : false;
            return comRet;
        }

        /// <summary>
        /// Command 52594 (0xcd72). Minimum version 1.54.
        /// Get state if Camera Back function is running.
        public CommResults GetCameraBackSessionActive(Device dev, out bool active)
        {
            active = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
               8, 52594, ref value);
            if (comRet == CommResults.Ok)
                active = value == 1 ? true : false;
            return comRet;
        }

        /// <summary>
        /// Command 52575 (0xcd5f). Minimum version 1.54.
        /// Get state if Control Screen function is running.
        public CommResults GetControlScreenEnabled(Device dev, out bool active)
        {
            active = false;
            int value = 0;
            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
               8, 52575, ref value);
            if (comRet == CommResults.Ok)
                active = value == 1 ? true : false;
            return comRet;
        }

        /// <summary>
        /// Command 52174 (0xcbce).
        /// Get the status of the PIN display.
        /// </summary>
        public CommResults GetAnnotationPINStatus(Device dev, out bool showPin)
        {
            showPin = false;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 52174, ref data);
            // A short reply leaves showPin false but still returns Ok.
            if (comRet == CommResults.Ok && data.Length >= 1)
            {
                showPin = data[0] == 1;
            }

            return comRet;
        }

        /// <summary>
        /// Command 51996 (0xcb1c).
        /// Obtains date time.
        /// </summary>
        public CommResults GetDateTime(Device dev, out DateTime dateTime)
        {
            // The local current time is returned when the query fails or the reply has fewer than
            // 5 bytes.
            dateTime = DateTime.Now;
            byte[] data = [];
            CommResults comRet = dev.Connection.SendProt2CmdWithByteArrayReturn(
                8, 51996, ref data);
            if (comRet == CommResults.Ok && data.Length >= 5)
            {
                // The bytes are year offset from 2000, month, day, hour and minute; seconds are
                // always 0. Example: 24 3 15 9 30 gives 2024-03-15 09:30:00. Out-of-range values
                // make the DateTime constructor throw.
                dateTime = new DateTime(2000 + data[0], data[1], data[2], data[3], data[4], 0);
            }
            return comRet;
        }

        /// <summary>
        /// Command 17469 (0x443d).
        /// Queries the mic mute state of a Videobar.
        /// </summary>
        public CommResults GetVideobarMicMute(Device dev, out bool isMuted)
        {
            isMuted = false;

            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 17469, ref value);
            if (comRet == CommResults.Ok)
            {
                // Only the value 1 counts as muted.
                isMuted = (value == 1);
            }

            return comRet;
        }

        /// <summary>
        /// Command 17469 (0x443d).
        /// Sets the mic mute state of a Videobar.
        /// </summary>
        public CommResults SetVideobarMicMute(Device dev, bool muted)
        {
            // Mute is sent as one byte: 1 muted, 0 unmuted.
            return dev.Connection.SendProt2CmdWithByteParameter(9, 17469, (byte)(muted ? 1 : 0));
        }

        /// <summary>
        /// Command 17476 (0x4444).
        /// Queries the master mute state of a Videobar.
        /// </summary>
        public CommResults GetVideobarMasterMute(Device dev, out bool isMuted)
        {
            isMuted = false;

           int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 17476, ref value);
            if (comRet == CommResults.Ok)
            {
                isMuted = (value == 1);
            }

            return comRet;
        }

        /// <summary>
        /// Command 17476 (0x4444).
        /// Sets the master mute state of a Videobar.
        /// </summary>
        public CommResults SetVideobarMasterMute(Device dev, bool muted)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(9, 17476,
                                                                (byte)(muted ? 1 : 0));
        }

        /// <summary>
        /// Command 17477 (0x4445).
        /// Queries the master volume of a Videobar. Range is defined by 
        /// GetVideobarReports.MasterVolume.Min/Max
        /// </summary>
        public CommResults GetMasterVolume(Device dev, out int volume)
        {
            volume = 0;

            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 17477, ref value);
            if (comRet == CommResults.Ok)
            {
                volume = value;
            }

            return comRet;
        }

        /// <summary>
        /// Command 17477 (0x4445).
        /// Sets the master volume of a Videobar. Range is defined by 
        /// GetVideobarReports.MasterVolume.Min/Max
        /// </summary>
        public CommResults SetMasterVolume(Device dev, int volume)
        {
            // The volume is sent as an unsigned integer. A negative int wraps; for example -1
            // becomes 0xFFFFFFFF.
            return dev.Connection.SendProt2CmdWithUIntegerParameter(9, 17477,
                                                                    (uint)volume);
        }

        /// <summary>
        /// Command 47619 (0xba03). Definitely supported on Bar G2
        /// Gets the camera shutter state. This is identical to the lens cap.
        /// </summary>
        public CommResults GetCameraShutter(Device dev, out CameraShutterState cameraShutterState)
        {
            cameraShutterState = CameraShutterState.Open;

            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 47619, ref value);
            if (comRet == CommResults.Ok)
            {
                // Relies on CameraShutterState being byte-backed. Undefined values become
                // Err_Protocol.
                if (Enum.IsDefined(typeof(CameraShutterState), (byte)value))
                {
                    cameraShutterState = (CameraShutterState)(byte)value;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }
        /// <summary>
        /// Command 47619 (0xba03). Definitely supported on Bar G2, but unsure about the CamG2 cap state.
        /// Sets the camera shutter state. This is identical to the lens cap.
        /// </summary>
        public CommResults SetCameraShutter(Device dev, CameraShutterState cameraShutterState)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(9, 47619,
                (byte)cameraShutterState);
        }

        /// <summary>
        /// Command 16911(0x420f).
        /// </summary>
        public CommResults StartVideobarZoomWide(Device dev)
        {
            // The first byte selects the direction (1 wide, 2 tele). The last byte is 15 to start
            // and 0 to stop, matching the speed clamp used for visualizer zoom.
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 16911, new byte[] { 1, 0, 15 });
        }
        public CommResults StopVideobarZoomWide(Device dev)
        {
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 16911, new byte[] { 1, 0, 0 });
        }
        public CommResults StartVideobarZoomTele(Device dev)
        {
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 16911, new byte[] { 2, 0, 15 });
        }
        public CommResults StopVideobarZoomTele(Device dev)
        {
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 16911, new byte[] { 2, 0, 0 });
        }

        /// <summary>
        /// Command 47627 (0xba0b).
        /// Perform X and Y axis movements of Videobar. Note that you can only request X or Y simulateneously,
        /// but not in one command.
        /// </summary>
        public CommResults PanTiltMove(Device dev, CameraMoveX x, CameraMoveY y)
        {
            // The trailing 0x08 is a fixed third byte sent with every move.
            byte[] parameter = { (byte)x, (byte)y, 0x08 };
            return dev.Connection.SendProt2CmdWithByteArrayParameter(9, 47627, parameter);
        }

        /// <summary>
        /// Command 47628 (0xba0c).
        /// Gets the framing method, that is auto or manual.
        /// </summary>
        public CommResults GetFramingMethod(Device dev, out FramingMethod framingMethod)
        {
            framingMethod = FramingMethod.Manual;

            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 47628, ref value);
            if (comRet == CommResults.Ok)
            {
                // Relies on FramingMethod being byte-backed. Undefined values become Err_Protocol.
                if (Enum.IsDefined(typeof(FramingMethod), (byte)value))
                {
                    framingMethod = (FramingMethod)(byte)value;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 47628 (0xba0c).
        /// Sets the framing method, that is auto or manual.
        /// </summary>
        public CommResults SetFramingMethod(Device dev, FramingMethod framingMethod)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(9, 47628, (byte)framingMethod);
        }

        /// <summary>
        /// Command 47629 (0xba0d).
        /// Gets the framing type, in particular to use two or four persons framing.
        /// On a Videobar you can use auto-speaker and auto-group framing at the same time,
        /// so from the integration view there are three options to consider: Off, TwoPerson and FourPerson.
        /// </summary>
        public CommResults GetFramingType(Device dev, out FramingType framingType)
        {
            framingType = FramingType.Off;

            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 47629, ref value);
            if (comRet == CommResults.Ok)
            {
                // Relies on FramingType being byte-backed. Undefined values become Err_Protocol.
                if (Enum.IsDefined(typeof(FramingType), (byte)value))
                {
                    framingType = (FramingType)(byte)value;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }

        /// <summary>
        /// Command 47629 (0xba0d).
        /// Sets the framing type, in particular to use two or four persons framing.
        /// On a Videobar you can use auto-speaker and auto-group framing at the same time,
        /// so from the integration view there are three options to consider: Off, TwoPerson and FourPerson.
        /// </summary>
        public CommResults SetFramingType(Device dev, FramingType framingType)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(9, 47629, (byte)framingType);
        }

        /// <summary>
        /// Command 47635 (0xba13).
        /// Recalls a video PTZ preset.
        /// </summary>
        public CommResults RecallPTZPreset(Device dev, Preset preset)
        {
            // The preset is sent as one byte, so its enum values must fit in 0-255.
            return dev.Connection.SendProt2CmdWithByteParameter(
                9, 47635, (byte)preset);
        }

        /// <summary>
        /// Command 47636 (0xba14).
        /// Stores a video PTZ preset.
        /// </summary>
        public CommResults StorePTZPreset(Device dev, Preset preset)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(
                9, 47636, (byte)preset);
        }

        /// <summary>
        /// Command 47650 (0xba22). Minimum firmware version v1.48.
        /// Gets whether USB mode is enabled or not.
        /// </summary>
        public CommResults GetUSBMode(Device dev, out bool usbMode)
        {
            usbMode = false;
            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 47650, ref value);
            if (comRet == CommResults.Ok)
                usbMode = value == 1 ? true : false;
            return comRet;
        }

        /// <summary>
        /// Command 52480 (0xcd00).
        /// Sets the ScreensaverState OFF.
        /// </summary>
        public CommResults SetScreensaverOff(Device dev)
        {
            return dev.Connection.SendProt2CmdWithByteParameter(9, 52480, 0x00);
        }

        /// <summary>
        /// Command 52342 (0xcc76).
        /// Gets the screen saver state.
        /// </summary>
        public CommResults GetScreenSaverState(Device dev, out ScreenSaverState state)
        {
            state = ScreenSaverState.Unknown;
            int value = 0;

            CommResults comRet = dev.Connection.SendProt2CmdWithIntegerReturn(
                8, 52342, ref value);
            if (comRet == CommResults.Ok)
            {
                // Relies on ScreenSaverState being byte-backed. Undefined values become
                // Err_Protocol, while state stays Unknown.
                if (Enum.IsDefined(typeof(ScreenSaverState), (byte)value))
                {
                    state = (ScreenSaverState)(byte)value;
                }
                else
                {
                    comRet = CommResults.Err_Protocol;
                }
            }

            return comRet;
        }
    }
}
