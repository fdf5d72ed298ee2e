/*
 * Probes network devices with RallaRen commands to learn whether they are reachable and powered,
 * and what they are. CheckConnectionPowerAndScreenSaverState refreshes an existing Device in
 * place: a Melnotro device is queried through its own Connection for power and, on older firmware,
 * for screen-saver, login and password state, while any other device only gets a TCP connect test
 * on PROT2_PORT. GetDeviceWithRallaRen builds a new Device from an address. It first connects to
 * port 80 to learn the local interface address, then tries Device.Connection and falls back to a
 * raw socket on PROT2_PORT, filling the device through one of three query chains. Every query
 * chain stops at its first missing or error reply, and exceptions are logged and turned into false
 * or null.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using NLog;

using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;

using dalviNo.Properties;

namespace dalviNo.Helper
{
    public static class DeviceDiscoveryHelper
    {
        /// <summary>
        /// Used only by the reachability probe in GetDeviceWithRallaRen, which connects here to
        /// learn which local address routes to the device.
        /// </summary>
        private const int HTTP_PORT = 80;
        /// <summary>
        /// Used by the raw-socket fallback in GetDeviceWithRallaRen and by the route check for
        /// non-Melnotro devices.
        /// </summary>
        private const int PROT2_PORT = 50915; 

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read once when the type is initialised, so changing the setting later has no effect on
        /// this class's error logging.
        /// </summary>
        private static readonly bool m_logManualDeviceDiscovery = LoggingSettings.Default.LogManualDeviceDiscovery;

        /// <summary>
        /// Mutates and returns the same dev instance; the shown paths never return null. When
        /// authenticate is true, a connection opened here stays open after a successful check, so a
        /// caller can keep using it.
        /// </summary>
        public static Device? CheckConnectionPowerAndScreenSaverState(Device dev, bool showLogs, bool authenticate = false)
        {
            if (dev.IsMelnotro)
            { // New connection handling
                // Lets the method close only connections it opened itself. A connection that was
                // already open before the call survives unless the device is found to be offline.
                bool connectedByThisCall = false;
                
                if (!dev.Connection!.Connected)
                { 
                    connectedByThisCall = dev.Connection.Connect
                        (Settings.Default.DeviceDiscoveryTimeout, authenticate, authenticate); 
                }

                if (dev.Connection.Connected) 
                { 
                    // GetPowerInfos returns true only for PowerState.On or PowerSaving. A device
                    // that is switching off counts as not found.
                    dev.FoundDevice = GetPowerInfos(dev, Settings.Default.RallaRenPowerCheckTimeout, showLogs);

                    // The extra query runs only for devices that are on and whose firmware string
                    // compares below "v1.66a" with string CompareTo; for example "v1.65b" is
                    // queried and "v1.70a" is skipped.
                    if (dev.FoundDevice && dev.Connection.Connected && dev.PowerState == PowerState.On 
                        && dev.FirmwareVersion!.CompareTo("v1.66a") < 0)
                    {
                        dev.FoundDevice = GetScreenSaverInfos(dev, showLogs);
                    }

                    // Example: the connection was closed on entry and authenticate is false, so it
                    // is closed again. If it was already open and the device answers, it stays
                    // open. A device that was not found always gets disconnected.
                    if ((connectedByThisCall && !authenticate) || !dev.FoundDevice)
                    {
                        dev.Connection.Disconnect(true);
                    }
                }
                else
                {
                    // The connect attempt failed, so the cached power state is cleared rather than
                    // left stale.
                    dev.PowerState = PowerState.Unknown;
                    dev.FoundDevice = false;
                }
            }
            else
            { 
                // Only reachability is tested here. On success the device is assumed to be on with
                // no screen saver; on failure PowerState and ScreenSaverState keep their previous
                // values.
                dev.FoundDevice = CheckRouteToDevice(dev.Address, PROT2_PORT, Settings.Default.DeviceDiscoveryTimeout, showLogs);
                if (dev.FoundDevice)
                {
                    dev.PowerState = PowerState.On;
                    dev.ScreenSaverState = ScreenSaverState.Off;
                }
            }
            
            if (dev.FoundDevice)
            {
                // Only a successful check refreshes the timestamp, so LastSeen_ConnectionCheck
                // marks the last time the device answered.
                dev.LastSeen_ConnectionCheck = DateTime.Now;
            }
            
            return dev;
        }

        /// <summary>
        /// Returns a fully populated Device, or null on any failure. A timeout of 0 selects the
        /// configured default, and the value is used in milliseconds for both the socket timeouts
        /// and the cancellation token.
        /// </summary>
        public static Device? GetDeviceWithRallaRen(IPAddress address, int timeout = 0)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(GetDeviceWithRallaRen)}({address})";
            if (timeout==0) timeout = Settings.Default.DeviceDiscoveryTimeout;

            Socket connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) 
                { SendTimeout = timeout, ReceiveTimeout = timeout };
            try 
            { // test if the device can be reached and determine the ip address
                // The token cancels the connect after timeout ms. A cancelled or refused connect
                // ends in null, either through the check below or through the catch block.
                var source = new CancellationTokenSource(timeout);
                var task = connection.ConnectAsync(new IPEndPoint(address, HTTP_PORT), source.Token).AsTask();

                if (!task.IsCompleted) { task.Wait(); }
                if (task.IsCanceled || !connection.Connected) { connection.Close(); return null; }

                // The local endpoint shows which local interface the operating system chose to
                // reach the device. It is stored in the Device, and then the probe socket is
                // closed, since it was needed for nothing else.
                IPAddress localIpAdr = ((IPEndPoint)connection.LocalEndPoint!).Address;
                connection.Close();

                // The device starts with fixed version and type strings and no ICommands. The
                // queries below overwrite TypeString, SerialNumber, FirmwareVersion and
                // Description, and the code relies on Connection being non-null after
                // construction.
                Device? dev = new Device(string.Empty,
                                        "V1.20a",
                                        "CB1",
                                        string.Empty,
                                        string.Empty,
                                        address,
                                        localIpAdr,
                                        (ICommands?)null);

                if (dev.Connection!.Connect(timeout, false, false))
                { // new connection handling
                    // The newer type command is tried first. If there is no reply or an error
                    // reply, the same command object is resent with the older code, and the older
                    // V2 chain is used to fill the device.
                    RallaRenCommand cmdToSend = new ( 0x08, 0xCB00 ); // get device type
                    bool success;

                    var receivedCmd = SendCmdToDevice( dev, cmdToSend, timeout);
                    if (receivedCmd == null || receivedCmd.IsErrorReply ) 
                    { 
                        cmdToSend.Command = 0x4000; // get device type (old command)
                        receivedCmd = SendCmdToDevice(dev, cmdToSend, timeout);
                        if (receivedCmd == null || receivedCmd.IsErrorReply) { success = false; }
                        else
                        {
                            dev.TypeString = receivedCmd.GetParamAsString();
                            success = GetVZDeviceWithRallaRenV2(ref dev, timeout); // get v.zone info
                        }
                    }
                    else
                    { 
                        dev.TypeString = receivedCmd.GetParamAsString();

                        // These types reply to the newer command but are rejected here. Any other
                        // type goes on to GetCBDeviceWithRallaRen.
                        if (dev.DevType == DeviceType.CPR || dev.DevType == DeviceType.CBB_ROCK5T 
                                                          || dev.DevType == DeviceType.CBC_WVCORE) { success = false; } // No Melnotro connection via prot2, not compatible
                        else { success = GetCBDeviceWithRallaRen(ref dev, timeout); }
                    }

                    // The connection is closed whether or not the queries succeeded, so a
                    // discovered device is returned disconnected.
                    dev.Connection.Disconnect(false);
                    if (success)
                    {
                        // Both timestamps get the same instant, because discovery also proves the
                        // connection works.
                        dev.LastSeen_DeviceDiscovery = dev.LastSeen_ConnectionCheck = DateTime.Now;
                        return dev;
                    }
                    return null;
                }
                else
                { // old connection handling
                    // Reassigning connection lets the outer finally see this new socket. The first
                    // probe socket was already closed after reading its local endpoint.
                    connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) 
                    { SendTimeout = timeout, ReceiveTimeout = timeout };

                    try
                    {
                        source = new CancellationTokenSource(timeout);
                        task = connection.ConnectAsync(new IPEndPoint(address, PROT2_PORT), source.Token).AsTask();

                        if (!task.IsCompleted) { task.Wait(); }
                        if (task.IsCanceled || !connection.Connected) { connection.Close(); return null; }

                        RallaRenCommand cmdToSend = new ( 0x0000, 0x0011 ); // device type
                        var receivedCmd = SendCmdToDevice(connection, cmdToSend);
                        if (receivedCmd == null || receivedCmd.IsErrorReply) { return null; }
                        dev.TypeString = receivedCmd.GetParamAsString();

                        if (dev.DevType == DeviceType.VCAM) { return null; } // Sender has no servers via prot2 (only via Melnotro)

                        // The V1 chain reuses this open socket. Its per-call limits come from the
                        // SendTimeout and ReceiveTimeout set above.
                        if (GetVZDeviceWithRallaRenV1(ref dev, connection))
                        {
                            dev.LastSeen_DeviceDiscovery = dev.LastSeen_ConnectionCheck = DateTime.Now;
                            return dev;
                        }

                        return null;
                    }
                    finally
                    {
                        // Closing here leaves Connected false, so the outer finally skips a second
                        // Close.
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Also reached when a timed-out connect makes Wait throw, or when a query chain
                // throws outside its own catch.
                LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Failed to detect device", e);
                return null;
            }
            finally
            {
                try
                {
                    // Close itself can throw, so it has its own try; an error there is only
                    // logged, so it cannot replace the method's return value.
                    if (connection != null && connection.Connected) { connection.Close(); }
                }
                catch ( Exception e)
                {
                    LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Failed to close connection", e);
                }
            }
        }

        /// <summary>
        /// Queries, in order, the serial number, system information, user label, composer mode if
        /// supported, and power state, plus power-dependent details. It returns false at the first
        /// failure, leaving any fields already written on the device. GetDeviceWithRallaRen then
        /// discards the device.
        /// </summary>
        private static bool GetCBDeviceWithRallaRen(ref Device device, int timeout)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(GetCBDeviceWithRallaRen)}({device.Address})";
            try
            {
                RallaRenCommand cmdToSend = new ( 0x08, 0xCB60 ); // unique, vendor-defined id

                var receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                // The serial number is stored as the decimal text of the integer parameter.
                device.SerialNumber = $"{receivedCmd.GetParamAsInteger()}";

                cmdToSend.Command = 0xCB50; // system information (json)
                receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                // A PowerOff error reply is accepted here: a switched-off device cannot report
                // system information. The JSON step is skipped, and FirmwareVersion keeps its
                // earlier value.
                if (receivedCmd == null || (receivedCmd.IsErrorReply && receivedCmd.ErrorCode != RallaRenCommand.Errors.PowerOff)) { return false; }

                if (!receivedCmd.IsErrorReply)
                {
                    // The firmware version is read from melnotro.version in the JSON. A missing
                    // property or an empty string rejects the device instead of keeping the
                    // placeholder version.
                    JsonDocument json = JsonDocument.Parse(receivedCmd.GetParamAsString()!);
                    // Example: {"melnotro":{"version":"v1.70a"}} sets FirmwareVersion to "v1.70a".
                    // Malformed JSON, or a version that is not a JSON string, throws and ends in
                    // the catch block.
                    if (json.RootElement.TryGetProperty("melnotro", out var melnotro) && melnotro.TryGetProperty("version", out var version))
                    {
                        string? sw = version.GetString();
                        if (!string.IsNullOrEmpty(sw))
                        {
                            device.FirmwareVersion = sw;
                        }
                        else { return false; }
                    }
                    else { return false; }
                }

                cmdToSend.Command = 0xCB03; // user label (device name)
                receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                if (receivedCmd == null || receivedCmd.IsErrorReply) return false;
                device.Description = receivedCmd.GetParamAsString()!;
                
                // Composer mode is queried only when the device reports support; otherwise
                // IsComposerMode keeps its current value.
                if (device.SupportsComposerMode)
                { 
                    cmdToSend.Command = 0xCD5F; // composer config
                    receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                    if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                    device.IsComposerMode = receivedCmd.GetParamAsInteger() == 1;
                }

                cmdToSend.Command = 0xCB0C; // power state
                receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                if (receivedCmd == null || receivedCmd.IsErrorReply)  { return false; }
                                   
                // Only a value of 1 counts as on. Any other value takes the power-saving branch.
                if (receivedCmd.GetParamAsInteger() == 1)
                {
                    device.PowerState = PowerState.On;
                    
                    cmdToSend.Command = 0xCC76; // screen saver state
                    receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                    if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                    // The reply is truncated to a byte and must be a defined ScreenSaverState
                    // member, otherwise the device is rejected; for example 0x102 becomes 0x02
                    // before the check.
                    byte paramInt = (byte)receivedCmd.GetParamAsInteger();
                    if (!Enum.IsDefined(typeof(ScreenSaverState), paramInt)) { return false; }
                    device.ScreenSaverState = (ScreenSaverState)paramInt;

                    cmdToSend.Command = 0xCB41; // login status
                    receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                    if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                    device.IsLoginRequired = receivedCmd.GetParamAsInteger() == 1;

                    cmdToSend.Command = 0xCB51; // device password state
                    receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                    if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                    paramInt = (byte)receivedCmd.GetParamAsInteger();
                    if (!Enum.IsDefined(typeof(PasswordType), paramInt)) { return false; }
                    device.PasswordType = (PasswordType)paramInt;
                }
                else
                {
                    cmdToSend.Command = 0xCCC7; // powersaving mode
                    receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                    if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                    byte paramInt = (byte)receivedCmd.GetParamAsInteger();
                    if (!Enum.IsDefined(typeof(PowerDownMode), paramInt)) { return false; }
                    // Example: mode 0x02 gives PowerSaving and the device is accepted. Any other
                    // defined mode gives SwitchingOff, and the device is rejected as going
                    // offline.
                    device.PowerState = paramInt == 0x02 ? PowerState.PowerSaving : PowerState.SwitchingOff;
                    if (device.PowerState == PowerState.SwitchingOff)
                    { 
                        return false; 
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Failed to create device", e);
                return false;
            }
        }

        /// <summary>
        /// Older-protocol chain over Device.Connection: serial number, firmware version and
        /// description, in that order, each required.
        /// </summary>
        private static bool GetVZDeviceWithRallaRenV2(ref Device device, int timeout)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(GetVZDeviceWithRallaRenV2)}({device.Address})";
            try 
            {
                RallaRenCommand cmdToSend = new (0x08, 0x4002);

                var receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                 if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                device.SerialNumber = $"{receivedCmd.GetParamAsInteger()}";

                cmdToSend.Command = 0x4003;
                receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                device.FirmwareVersion = receivedCmd.GetParamAsString();

                cmdToSend.Command = 0x4006;
                receivedCmd = SendCmdToDevice(device, cmdToSend, timeout);
                if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                device.Description = receivedCmd.GetParamAsString();

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Failed to create device", e);
                return false;
            }
        }

        /// <summary>
        /// Same three fields as the V2 chain, but over a raw socket with older command codes. It
        /// has no timeout of its own and relies on the timeouts already set on the socket.
        /// </summary>
        private static bool GetVZDeviceWithRallaRenV1(ref Device device, Socket connection)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(GetVZDeviceWithRallaRenV1)}({device.Address})";
            try
            {
                RallaRenCommand cmdToSend = new ( 0x0000, 0x0012 );

                var receivedCmd = SendCmdToDevice(connection, cmdToSend);
                if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                device.SerialNumber = $"{receivedCmd.GetParamAsInteger()}";

                cmdToSend.Command = 0x0013;
                receivedCmd = SendCmdToDevice(connection, cmdToSend);
                if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                device.FirmwareVersion = receivedCmd.GetParamAsString();

                cmdToSend.Command = 0x001A;
                receivedCmd = SendCmdToDevice(connection, cmdToSend);
                if (receivedCmd == null || receivedCmd.IsErrorReply) { return false; }
                device.Description = receivedCmd.GetParamAsString();

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Failed to create device", e);
                return false;
            }
        }

        /// <summary>
        /// Does one Send and one Receive; a reply shorter than 3 bytes is rejected. TryParse is
        /// given the whole 259-byte buffer, not just receiveLen bytes. Only SocketException is
        /// caught here, including receive timeouts; anything else propagates to the caller's catch.
        /// </summary>
        private static RallaRenCommand? SendCmdToDevice(Socket connection, RallaRenCommand cmdToSend)
        {
            // Reading RemoteEndPoint requires a connected socket, so this overload is called only
            // after a successful connect.
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(SendCmdToDevice)}({((IPEndPoint)connection.RemoteEndPoint!).Address}, {cmdToSend.Name})";

            try 
            {
                byte[] sendBuf = cmdToSend.ToByteArray();
            
                int sendLen = connection.Send(sendBuf);
                if (sendLen != sendBuf.Length) 
                { 
                    LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Send failed ({sendLen} != {sendBuf.Length})"); 
                    return null; 
                }

                byte[] recvBuf = new byte[259];
                int receiveLen = connection.Receive(recvBuf);
                if (receiveLen >= 3) 
                { 
                    return RallaRenCommand.TryParse(recvBuf); 
                }
                else 
                { 
                    LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Receive failed ({receiveLen} < 3)"); 
                    return null; 
                }
            }
            catch (SocketException e)
            {
                LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{logPrefix}: Failed to send command", e);
                return null; 
            }
        }

        /// <summary>
        /// Sends through the device's own connection and discards the CommResults. Whatever SendCmd
        /// placed in receivedCmd is returned even when it reports failure, so callers must still
        /// check for null and IsErrorReply.
        /// </summary>
        private static RallaRenCommand? SendCmdToDevice(Device device, RallaRenCommand cmdToSend, int timeout)
        {
            if (!device.Connection!.SendCmd(cmdToSend.ToByteArray(), timeout, true, 
                                            out CommResults _, out RallaRenCommand? receivedCmd))
            {
                LogHelper.Log(m_logger, m_logManualDeviceDiscovery, LogLevel.Error, $"{nameof(DeviceDiscoveryHelper)}.{nameof(SendCmdToDevice)}({device.Address}, {cmdToSend.Name}): Device didn't answer to command");
            }
            return receivedCmd;
        }

        /// <summary>
        /// Sets PowerState and returns true only for On or PowerSaving. A failed query sets Unknown
        /// and returns false. Unlike GetCBDeviceWithRallaRen, the power-down value is not checked
        /// against the enum.
        /// </summary>
        private static bool GetPowerInfos(Device dev, int timeout, bool showLogs)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(GetPowerInfos)}({dev.Address})";
        
            try
            {
                int powerInt = 0;

                RallaRenCommand cmdToSend = new(0x08, 0xCB0C);
                RallaRenCommand? receivedCmd = SendCmdToDevice(dev, cmdToSend, timeout);
                if (receivedCmd != null && !receivedCmd.IsErrorReply)
                {
                    powerInt = (int)receivedCmd.GetParamAsInteger();
                    LogHelper.Log(m_logger, showLogs, LogLevel.Info, $"{logPrefix}: {cmdToSend.Name} sent, received '{powerInt}'");

                    if (powerInt == 0x01)
                    { // Device is on
                        dev.PowerState = PowerState.On;
                        return true;
                    }
                    else
                    { 
                        cmdToSend.Command = 0xCCC7;
                        receivedCmd = SendCmdToDevice(dev, cmdToSend, timeout);
                        if (receivedCmd != null && !receivedCmd.IsErrorReply)
                        {
                            powerInt = (int)receivedCmd.GetParamAsInteger();
                            LogHelper.Log(m_logger, showLogs, LogLevel.Info, $"{logPrefix}: {cmdToSend.Name} sent, received '{powerInt}'");

                            // Example: 0x02 gives PowerSaving and true. Any other value, including
                            // 0, gives SwitchingOff and false.
                            dev.PowerState = (byte)powerInt == 0x02 ? PowerState.PowerSaving : PowerState.SwitchingOff;
                            if (dev.PowerState == PowerState.SwitchingOff)
                            {
                                LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Switching off -> Assume offline");
                                return false;
                            }
                            return true;
                        }
                        else 
                        { 
                            dev.PowerState = PowerState.Unknown;
                            LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Failed to get power down mode{(receivedCmd != null ? $" (Error: {RallaRenCommand.TranslateErrorCodeToString(receivedCmd.ErrorCode)})" : String.Empty)} -> Assume offline");
                        }
                    }
                }
                else 
                { 
                    dev.PowerState = PowerState.Unknown;
                    LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Failed to get power state{(receivedCmd != null ? $" (Error: {RallaRenCommand.TranslateErrorCodeToString(receivedCmd.ErrorCode)})" : String.Empty)} -> Assume offline"); 
                }

                return false;
            }
            catch (Exception e)
            {
                LogHelper.Log(m_logger, showLogs, LogLevel.Error, $"{logPrefix}: Failed to get power infos -> Assume offline", e);
                return false;
            }
        }

        /// <summary>
        /// Queries screen-saver state, login requirement and password type in turn, and returns
        /// true only if all three answer. Values are cast straight to the enums without validation.
        /// A later failure leaves the fields already set. It always uses the configured discovery
        /// timeout.
        /// </summary>
        private static bool GetScreenSaverInfos(Device dev, bool showLogs)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(GetScreenSaverInfos)}({dev.Address})";

            try
            {
                RallaRenCommand cmdToSend = new RallaRenCommand(0x08, 0xCC76);
                RallaRenCommand? receivedCmd = SendCmdToDevice(dev, cmdToSend, Settings.Default.DeviceDiscoveryTimeout);
                if (receivedCmd != null && !receivedCmd.IsErrorReply)
                {
                    int paramInt = (int)receivedCmd.GetParamAsInteger();
                    LogHelper.Log(m_logger, showLogs, LogLevel.Info, $"{logPrefix}: {cmdToSend.Name} sent, received '{paramInt}'");
                    dev.ScreenSaverState = (ScreenSaverState)(byte)paramInt;

                    cmdToSend.Command = 0xCB41; // login status
                    receivedCmd = SendCmdToDevice(dev, cmdToSend, Settings.Default.DeviceDiscoveryTimeout);
                    if (receivedCmd != null && !receivedCmd.IsErrorReply)
                    {
                        paramInt = (int)receivedCmd.GetParamAsInteger();
                        LogHelper.Log(m_logger, showLogs, LogLevel.Info, $"{logPrefix}: {cmdToSend.Name} sent, received '{paramInt}'");
                        dev.IsLoginRequired = paramInt == 1;

                        cmdToSend.Command = 0xCB51; // device password state
                        receivedCmd = SendCmdToDevice(dev, cmdToSend, Settings.Default.DeviceDiscoveryTimeout);
                        if (receivedCmd != null && !receivedCmd.IsErrorReply)
                        {
                            paramInt = (int)receivedCmd.GetParamAsInteger();
                            LogHelper.Log(m_logger, showLogs, LogLevel.Info, $"{logPrefix}: {cmdToSend.Name} sent, received '{paramInt}'");
                            dev.PasswordType = (PasswordType)(byte)paramInt;
                            return true;
                        }
                        else 
                        { 
                            LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Failed to get password type{(receivedCmd != null ? $" (Error: {RallaRenCommand.TranslateErrorCodeToString(receivedCmd.ErrorCode)})" : String.Empty)} -> Assume offline");
                        }
                    }
                    else 
                    { 
                        LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Failed to get remote password required{(receivedCmd != null ? $" (Error: {RallaRenCommand.TranslateErrorCodeToString(receivedCmd.ErrorCode)})" : String.Empty)} -> Assume offline"); 
                    }
                }
                else 
                { 
                    // Only a failure on the first query clears the screen-saver state; later
                    // failures keep the value just received.
                    dev.ScreenSaverState = ScreenSaverState.Unknown;
                    LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Failed to get screen saver state{(receivedCmd != null ? $" (Error: {RallaRenCommand.TranslateErrorCodeToString(receivedCmd.ErrorCode)})" : String.Empty)} -> Assume offline"); 
                }

                return false;
            }
            catch (Exception e)
            {
                LogHelper.Log(m_logger, showLogs, LogLevel.Error, $"{logPrefix}: Failed to get screen saver infos -> Assume offline", e);
                return false;
            }
        }

        /// <summary>
        /// Pure TCP reachability test: the socket is closed right after connecting and no data is
        /// sent. Timeouts, refusals and other exceptions all yield false with a warning.
        /// </summary>
        private static bool CheckRouteToDevice(IPAddress addr, int port, int timeout, bool showLogs)
        {
            string logPrefix = $"{nameof(DeviceDiscoveryHelper)}.{nameof(CheckRouteToDevice)}({addr})";
            
            var connection = new Socket(AddressFamily.InterNetwork, 
                                        SocketType.Stream, 
                                        ProtocolType.Tcp);

            try
            {
                var source = new CancellationTokenSource(timeout);
                var task = connection.ConnectAsync(new IPEndPoint(addr, port), 
                                                   source.Token).AsTask();

                if (!task.IsCompleted) { task.Wait(); }
                if (task.IsCanceled || !connection.Connected)
                {
                    connection.Close();
                    LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Connection check timed out -> Assume offline");
                    return false;
                }

                connection.Close();
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Log(m_logger, showLogs, LogLevel.Warn, $"{logPrefix}: Connection check failed -> Assume offline", e);
                return false;
            }
        }
    }
}
