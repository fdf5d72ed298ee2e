using Konscious.Security.Cryptography;
using Microsoft.Win32;
using NLog;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Models.CredentialManager;
using dalviNo.Models.RallaRen;
using dalviNo.Properties;
using Windows.System;

namespace dalviNo.Models.Communication
{
    /// <summary>
    /// Talks to one device over a single WebSocket and sends RallaRen prot2 commands on it. It also
    /// keeps the device's access token in the Windows credential store. m_connectionLockObj guards
    /// the socket and the shared receive buffer. m_accessTokenLockObj guards the credential reads
    /// and writes.
    /// </summary>
    public class Communicator : Interfaces.ICommunicator
    {
        #region Constants

        /// <summary>
        /// Prefix for the access token credential name in the application's credential database
        /// </summary>
        private const string ACCESS_TOKEN_CREDENTIAL_PREFIX = "com.lorvirio.dalvino.accesstoken.";
        private const int ARGON2_MEM_COST = 32768; // in kb
        private const int ARGON2_PARALLELISM = 4;
        private const int ARGON2_ITERATIONS = 4;
        private const int HASH_SIZE = 16;

        #endregion

        #region Fields

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly object m_accessTokenLockObj;
        private readonly object m_connectionLockObj;

        private readonly Device m_device;

        private readonly Prism.Services.Dialogs.IDialogService m_dialogService;

        private byte[] m_receivedData;

        /// <summary>
        /// This is the credential name for accessing the current access token
        /// </summary>
        private string m_accessTokenCredentialName;

        #endregion

        #region Properties

        /// <summary>
        /// This is the current websocket connection to the device
        /// </summary>
        public ClientWebSocket Connection { get; private set; }
        /// <summary>
        /// Indicates whether the websocket is currently connected
        /// </summary>
        public bool Connected => Connection != null && Connection.State == WebSocketState.Open;
        /// <summary>
        /// Indicates whether the websocket connection was authenticated
        /// </summary>
        public bool Authenticated { get; private set; }
        /// <summary>
        /// Indicates whether a valid access token is available for this websocket connection
        /// </summary>
        public bool LoggedIn { get; private set; }
        /// <summary>
        /// This is the currently known access token of the device if available
        /// The token is stored in the WINDOWS database during setting
        /// </summary>
        public CBAccessToken AccessToken
        {
            // Every read goes to the credential store. There is no cached copy, so repeated reads
            // in one method each hit the store.
            get
            {
                lock (m_accessTokenLockObj)
                {
                    try
                    {
                        CredentialManager.Credential accessTokenCredential = CredentialManager.CredentialManager.ReadCredential(m_accessTokenCredentialName);
                        // A missing credential yields null. Any store or JSON error is logged and
                        // also yields null, so callers cannot tell "no token" from "unreadable
                        // token".
                        return accessTokenCredential != null ? JsonSerializer.Deserialize<CBAccessToken>(accessTokenCredential.Password, CommonSerializerOptions.Default) : null;
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, $"{nameof(Communicator)}.GetAccessToken: Failed");
                        return null;
                    }
                }
            }
            set
            {
                lock (m_accessTokenLockObj)
                {
                    try
                    {
                        // A non-null value is stored as JSON under the per-device credential name
                        // with LocalMachine persistence. Null deletes the credential, and only
                        // when one exists.
                        if (value != null)
                        {                           
                            CredentialManager.CredentialManager.WriteCredential(m_accessTokenCredentialName, string.Empty, JsonSerializer.Serialize(value), CredentialPersistence.LocalMachine);
                        }
                        else
                        {
                            if (CredentialManager.CredentialManager.ReadCredential(m_accessTokenCredentialName) != null)
                            {
                                CredentialManager.CredentialManager.DeleteCredential(m_accessTokenCredentialName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Write and delete failures are only logged; the caller is not told.
                        m_logger.Error(ex, $"{nameof(Communicator)}.SetAccessToken: Failed");
                    }
                }
            }
        }

        #endregion

        #region Constructor

        public Communicator(Device argDevice)
        {
            m_accessTokenLockObj = new object();
            m_connectionLockObj = new object();

            // Receive buffer shared by all SendCmdInternal calls. It may grow during one exchange
            // and is always cut back to 1024 bytes afterwards.
            m_receivedData = new byte[1024];

            m_device = argDevice;

            // The credential name must be set before anything reads AccessToken, because it is
            // built from the device serial number.
            GenerateAccessTokenCredentialName();

            var application = System.Windows.Application.Current as Prism.Unity.PrismApplication;
            // Resolves to null when the current application is not a PrismApplication or has no
            // container. Login then shows no dialog.
            m_dialogService = application?.Container?.Resolve(typeof(Prism.Services.Dialogs.IDialogService)) as Prism.Services.Dialogs.IDialogService;

            // Melnotro devices whose firmware string compares below "v1.10" are forced to UseSSL
            // false and return early. Every other device is forced to UseSSL true.
            // SendProt2CmdToDevice refuses all commands while UseSSL is false.
            if (m_device.IsMelnotro)
            {
                if (m_device.FirmwareVersion.CompareTo("v1.10") < 0)
                {
                    if (m_device.UseSSL)
                    {
                        m_device.UseSSL = false;
                    }
                    return;
                }
            }
            if (!m_device.UseSSL)
            {
                m_device.UseSSL = true;
            }
        }

        #endregion

        /// <summary>
        /// Connects to device using websocket and authenticates connection
        /// </summary>
        public bool Connect(int timeout, bool handleAccessToken = true, bool authenticateConnection = true)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(Connect)}({m_device.Address})";

            lock (m_connectionLockObj)
            {
                // Each call replaces Connection with a fresh socket and clears Authenticated. The
                // Connected checks below therefore always refer to this new attempt.
                Connection = new ClientWebSocket();
                Authenticated = false;
                Connection.Options.SetRequestHeader("origin", $"https://{m_device.Address}");
                Connection.Options.RemoteCertificateValidationCallback += new RemoteCertificateValidationCallback(delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return true;
                });

                CancellationTokenSource cts = new CancellationTokenSource();
                try
                {
                    // ConnectAsync runs on the thread pool and this thread waits for it. A failure
                    // arrives wrapped in an AggregateException and is handled by the catch below.
                    Task.Run(async () =>
                    {
                        // timeout is in milliseconds and bounds only the WebSocket handshake, not
                        // the authentication or token steps that follow.
                        cts.CancelAfter(timeout);
                        await Connection.ConnectAsync(new Uri($"wss://{m_device.Address}/xxx"), cts.Token);
                    }).Wait();

                    if (Connected)
                    {
                        if (authenticateConnection && !Authenticated)
                        {
                            // Failed authentication always aborts the socket, so this path returns
                            // false.
                            if (!Authenticate())
                            {
                                m_logger.Error(locFuncName + ": Authentication failed -> Connection failed");
                                Disconnect(abort: true);
                                return Connected;
                            }
                        }
                        // Covers two cases: Authenticate may have dropped the socket, and callers
                        // that opt out of token handling stop here.
                        if (!Connected || !handleAccessToken)
                        {
                            return Connected;
                        }

                        CommResults commResult = m_device.Commands.GetRemotePassword(m_device, out bool loginRequired);
                        if (commResult != CommResults.NoError)
                        {
                            // A device that is powering off keeps the connection but skips token
                            // validation. LoggedIn stays false.
                            if (commResult == CommResults.Err_PowerOff)
                            {
                                m_logger.Warn(locFuncName + ": Device is currently shutting down or already in power saving mode -> Continue without access token validation");
                                return Connected;
                            }

                            m_logger.Error(locFuncName + ": Failed to check if login is required (Error: " + GetError(commResult) + ") -> Connection failed");
                            Disconnect(abort: true);
                            return Connected;
                        }

                        // A stored token is checked against the device before use.
                        // ValidateAccessToken deletes it from the store if the device rejects it.
                        bool accessTokenValid = AccessToken != null;
                        if (accessTokenValid)
                        {
                            commResult = ValidateAccessToken(out accessTokenValid);
                            if (commResult != CommResults.NoError)
                            {
                                m_logger.Error(locFuncName + ": Failed to validate access token (Error: " + GetError(commResult) + ") -> Connection failed");
                                Disconnect(abort: true);
                                return Connected;
                            }
                        }

                        // When login is required, the connection is kept either way. LoggedIn just
                        // reflects whether the stored token was accepted.
                        if (loginRequired)
                        {
                            if (accessTokenValid)
                            {
                                m_logger.Info(locFuncName + ": Login required and stored access token is valid");
                            }
                            else
                            {
                                m_logger.Warn(locFuncName + ": Login required but no stored access token available or it was invalid -> Continue without valid access token");
                            }
                            LoggedIn = accessTokenValid;
                            return Connected;
                        }

                        // No login required: a fresh token is fetched from the device and stored.
                        // A failure here aborts the connection.
                        commResult = UpdateAccessToken();
                        if (commResult != CommResults.NoError)
                        {
                            m_logger.Error(locFuncName + ": Failed to get access token (Error: " + GetError(commResult) + ") -> Connection failed");
                            Disconnect(abort: true);
                            return Connected;
                        }

                        LoggedIn = true;
                    }
                }
                catch (Exception ex)
                {
                    // A cancelled token means the connect timeout expired. Anything else is logged
                    // with the exception messages.
                    if (cts.IsCancellationRequested)
                    {
                        m_logger.Error(locFuncName + ": Failed to open websocket (timeout)");
                    }
                    else
                    {
                        m_logger.Error(locFuncName + ": Failed to open websocket (" + ExceptionHelper.GetMessages(ex, false) + ")");
                    }
                    // Connection is always null after a failed attempt, so Connected is false.
                    Connection = null;
                }

                return Connected;
            }
        }

        /// <summary>
        /// Disconnects from device
        /// </summary>
        /// <param name="abort">When true, the websocket connection will be aborted instead</param>
        public bool Disconnect(bool abort = false)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(Disconnect)}({m_device.Address})";

            lock (m_connectionLockObj)
            {
                // Connected requires the Open state, so a socket that is closing or already closed
                // is just dropped.
                if (Connected)
                {
                    try
                    {
                        if (abort)
                        {
                            Connection.Abort();
                            Connection = null;
                        }
                        else
                        {
                            // A graceful close waits up to
                            // Settings.Default.RallaRenConnectionTimeout ms and aborts if that
                            // runs out. After a successful close, Connection stays non-null but is
                            // no longer Open.
                            if (!Connection.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal shutdown", CancellationToken.None).Wait(Settings.Default.RallaRenConnectionTimeout))
                            {
                                m_logger.Error(locFuncName + ": Failed to close websocket (timeout)");
                                Connection.Abort();
                                Connection = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, locFuncName + ": Failed to close websocket");
                        Connection = null;
                    }
                }
                else
                {
                    if (Connection != null)
                    {
                        Connection = null;
                    }
                }

                // Always reset, even when the socket was not open, so a later Connect must
                // authenticate and log in again.
                Authenticated = false;
                LoggedIn = false;
                return Connected;
            }
        }

        #region SendProt2CmdToDevice

        /// <summary>
        /// Sends prot2 command to device
        /// </summary>
        /// <param name="CmdToSend">Command to send</param>
        /// <param name="Reply">This will receive the command return when not null</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdToDevice(RallaRenCommand CmdToSend, ref RallaRenCommand Reply)
        {
            return SendProt2CmdToDevice(CmdToSend, ref Reply, Settings.Default.RallaRenDefaultTimeout, false, true);
        }

        /// <summary>
        /// Sends prot2 command to device
        /// </summary>
        /// <param name="CmdToSend">Command to send</param>
        /// <param name="Reply">This will receive the command return when not null</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="IsRetry">Indicates a command retry after an error</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdToDevice(RallaRenCommand CmdToSend, ref RallaRenCommand Reply, int Timeout, bool IsRetry, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdToDevice)}({m_device.Address}, {CmdToSend.Name}, {IsRetry}, {HandleAccessToken})";

            // Devices left without SSL by the constructor cannot send any prot2 command through
            // this class.
            if (!m_device.UseSSL)
            {
                return CommResults.Err_SSLNotSupported;
            }

            CommResults commResult;
            // Counts uC timeout retries within this call. It starts again at 1 in each recursive
            // retry.
            int retryCnt = 1;

            // Melnotro devices with no stored token fetch one from the device before sending,
            // connecting first if needed. The listed command codes skip this pre-fetch and are
            // sent as they are.
            if (m_device.IsMelnotro & HandleAccessToken && 
                AccessToken == null &
                CmdToSend.Command != 52106 &
                CmdToSend.Command != 52550 &
                CmdToSend.Command != 51996 &
                CmdToSend.Command != 52547 &
                CmdToSend.Command != 52033 &
                CmdToSend.Command != 52049 &
                CmdToSend.Command != 52113 &
                CmdToSend.Command != 52034 &
                CmdToSend.Command != 52053 &
                CmdToSend.Command != 51980 &
                CmdToSend.Command != 52423 &
                CmdToSend.Command != 52342 &
                CmdToSend.Command != 52000 &
                CmdToSend.Command != 52181 &
                CmdToSend.Command != 52397 &
                CmdToSend.Command != 52304 &
                CmdToSend.Command != 52153 &
                CmdToSend.Command != 52439 &
                CmdToSend.Command != 52427 &
                CmdToSend.Command != 52553 &
                CmdToSend.Command != 52555 &
                CmdToSend.Command != 52565 &
                CmdToSend.Command != 52513 &
                CmdToSend.Command != 51970 &
                CmdToSend.Command != 52261 &
                CmdToSend.Command != 51968 &
                CmdToSend.Command != 52064 &
                CmdToSend.Command != 52048 &
                CmdToSend.Command != 51971 &
                CmdToSend.Command != 52109 &
                CmdToSend.Command != 52024 &
                CmdToSend.Command != 52027 &
                CmdToSend.Command != 52376 &
                CmdToSend.Command != 52378 &
                CmdToSend.Command != 52035 &
                CmdToSend.Command != 52377 &
                CmdToSend.Command != 52102 &
                CmdToSend.Command != 52504 &
                CmdToSend.Command != 52008 &
                CmdToSend.Command != 52575 &
                CmdToSend.Command != 52595 &
                CmdToSend.Command != 17477 &
                CmdToSend.Command != 17476 &
                CmdToSend.Command != 52593 &
                CmdToSend.Command != 52594 &
                CmdToSend.Command != 52174 &
                CmdToSend.Command != 52577 &
                CmdToSend.Command != 52608 &
                CmdToSend.Command != 47650
                )
            {
                if (!Connected)
                {
                    // Command 52547 opens the connection without running Authenticate. Every other
                    // command authenticates on connect.
                    if (!Connect(Timeout, HandleAccessToken, authenticateConnection: CmdToSend.Command != 52547))
                    {
                        m_logger.Error(locFuncName + ": Opening websocket failed -> Abort");
                        return CommResults.Err_Connection;
                    }
                }

                if (Connected)
                {
                    commResult = UpdateAccessToken();
                    if (commResult != CommResults.NoError)
                    {
                        m_logger.Error(locFuncName + ": Failed to get access token (Error: " + GetError(commResult) + ") -> Abort");
                        return commResult;
                    }
                }
            }

            // The whole send, retry and reconnect sequence runs under m_connectionLockObj. C#
            // locks are reentrant on the same thread, so the nested Connect, Disconnect and
            // recursive retry calls below do not deadlock here.
            lock (m_connectionLockObj)
            {
                // The loop repeats only through the uC timeout `continue` below. Every other path
                // returns.
                while (true)
                {
                    if (!Connected)
                    {
                        if (!Connect(Timeout, HandleAccessToken, authenticateConnection: CmdToSend.Command != 52547))
                        {
                            m_logger.Error(locFuncName + ": Opening websocket failed -> Abort");
                            return CommResults.Err_Connection;
                        }
                    }

                    // Connect returns Connected, so the else branch is reached only if the socket
                    // closed between the check above and this one.
                    if (Connected)
                    {
                        // send command to device and wait for command acknowledge
                        if (!SendCmd(CmdToSend.ToByteArray(), Timeout, false, out commResult, out Reply))
                        {
                            // A close from the peer is not retried. The socket is dropped and the
                            // caller gets Err_ConnectionClosed.
                            if (commResult == CommResults.Err_ConnectionClosed)
                            {
                                m_logger.Error(locFuncName + ": Connection was closed by Melnotro -> Canceled");
                                Disconnect(abort: true);
                                return commResult;
                            }
                            // At most one retry per call. The retry runs with IsRetry true, and a
                            // second failure of the same kind ends with Err_Connection.
                            if (IsRetry)
                            {
                                m_logger.Error(locFuncName + ": Device didn't answer to command, already retried -> Canceled");
                                return CommResults.Err_Connection;
                            }

                            m_logger.Info(locFuncName + ": Device didn't answer to command -> Retry");
                            Disconnect(abort: true);
                            // The retry reconnects from scratch inside the loop. That repeats
                            // authentication and token handling and resets the uC timeout counter.
                            return SendProt2CmdToDevice(CmdToSend, ref Reply, Timeout, true, HandleAccessToken);
                        }
                    }
                    else
                    {
                        if (IsRetry)
                        {
                            m_logger.Error(locFuncName + ": Socket not connected, already retried -> Canceled!");
                            return CommResults.Err_Connection;
                        }

                        m_logger.Error(locFuncName + ": Socket not connected -> Retry!");
                        Disconnect(abort: true);
                        return SendProt2CmdToDevice(CmdToSend, ref Reply, Timeout, true, HandleAccessToken);
                    }

                    if (Reply.IsErrorReply)
                    {
                        switch (Reply.ErrorCode)
                        {
                            case RallaRenCommand.Errors.Timeout:
                                // Only a timeout reply carrying command 0xFF is retried, while
                                // retryCnt is below 3. Counting the first send, that gives at most
                                // three sends; an exhausted or other timeout falls through to
                                // Err_Protocol.
                                if (Reply.Command == 0xFF && retryCnt < 3)
                                {
                                    m_logger.Warn($"{locFuncName}: Received uC timeout, retry ({retryCnt})...");
                                    retryCnt++;
                                    continue;
                                }
                                break;

                            case RallaRenCommand.Errors.AuthRequired:
                                m_logger.Error(locFuncName + ": Authentication required");
                                return CommResults.Err_AuthRequired;

                            case RallaRenCommand.Errors.Busy:
                                m_logger.Error(locFuncName + ": Device busy -> Command was not executed");
                                return CommResults.Err_Busy;

                            case RallaRenCommand.Errors.SIPAuthRequired:
                                m_logger.Error(locFuncName + ": SIP authentication required -> Command was not sent");
                                return CommResults.Err_SIPAuthRequired;

                            case RallaRenCommand.Errors.AccessDenied:
                                if (Reply.Command == 0xCC99) // START_VCAST_PIN (Wrong PIN?)
                                {
                                    m_logger.Info($"{locFuncName}: Start vCast with PIN failed, wrong PIN?");
                                }
                                else
                                {
                                    m_logger.Error($"{locFuncName}: Access denied. Wrong Password/PIN");
                                }
                                // Both AccessDenied cases return Err_AuthRequired, the same code
                                // as an AuthRequired reply.
                                return CommResults.Err_AuthRequired;

                            case RallaRenCommand.Errors.PowerOff:
                                m_logger.Error(locFuncName + ": Power off in progress -> Command was not executed");
                                return CommResults.Err_PowerOff;
                        }

                        // Error codes not handled above, including exhausted timeouts, end up as
                        // Err_Protocol.
                        m_logger.Error($"{locFuncName}: Received an error as acknowledge ({Reply}, {RallaRenCommand.TranslateErrorCodeToString(Reply.ErrorCode)})");
                        return CommResults.Err_Protocol;
                    }

                    // check command acknowledge
                    if (CmdToSend.Command != Reply.Command)
                    {
                        if (IsRetry)
                        {
                            if (CmdToSend.Is2ByteCommand)
                            {
                                m_logger.Error($"{locFuncName}: Acknowledge doesn't match (Sent: 0x{CmdToSend.Command:X4}, Received: 0x{Reply.Command:X4}), already retried -> Canceled!");
                            }
                            else
                            {
                                m_logger.Error($"{locFuncName}: Acknowledge doesn't match (Sent: 0x{CmdToSend.Command:X2}, Received: 0x{Reply.Command:X2}), already retried -> Canceled!");
                            }
                            return CommResults.Err_Connection;
                        }

                        if (CmdToSend.Is2ByteCommand)
                        {
                            m_logger.Error($"{locFuncName}: Acknowledge doesn't match (Sent: 0x{CmdToSend.Command:X4}, Received: 0x{Reply.Command:X4}) -> Retry!");
                        }
                        else
                        {
                            m_logger.Error($"{locFuncName}: Acknowledge doesn't match (Sent: 0x{CmdToSend.Command:X2}, Received: 0x{Reply.Command:X2}) -> Retry!");
                        }
                        Disconnect(abort: false);
                        return SendProt2CmdToDevice(CmdToSend, ref Reply, Timeout, true, HandleAccessToken);
                    }
                    return CommResults.NoError;
                }
            }
        }

        /// <summary>
        /// Writes the specified data to the websocket and waits for an acknowledge from the connected device
        /// </summary>
        /// <param name="dataToSend">Data to sent to the device (RallaRen command)</param>
        /// <param name="timeout">Maximum time to wait for acknowledge before timeout occurs [in ms]</param>
        /// <param name="useLock">If true, then SendCmd() will wait until all previous command executions are finished before sending the specified command, otherwise no lock will be used and the command will be executed asynchronous </param>
        /// <param name="commResult">Result of send receive operation</param>
        /// <param name="reply">Will receive the acknowledge from the device as protocol command object</param>
        /// <returns>true, when the command was successfully sent to the device and the acknowledge was received</returns>
        public bool SendCmd(byte[] dataToSend, int timeout, bool useLock, out CommResults commResult, out RallaRenCommand reply)
        {
            // Every call writes into the shared m_receivedData buffer. Without useLock, the caller
            // must already hold m_connectionLockObj or otherwise keep calls from overlapping.
            // SendProt2CmdToDevice calls this inside that lock.
            SendCmdReturn result;
            if (useLock)
            {
                lock (m_connectionLockObj)
                {
                    // Blocks on the async exchange. Exceptions inside SendCmdInternal are caught
                    // and logged there, so this returns a result rather than throwing for socket
                    // errors.
                    result = SendCmdInternal(dataToSend, timeout).Result;
                }
            }
            else
            {
                result = SendCmdInternal(dataToSend, timeout).Result;
            }

            commResult = result.CommResult;
            reply = result.Reply;
            return result.Result;
        }

        /// <summary>
        /// Sends one binary message and reads one complete reply message into m_receivedData.
        /// Callers must keep calls from overlapping, because the buffer is shared.
        /// </summary>
        private async Task<SendCmdReturn> SendCmdInternal(byte[] dataToSend, int timeout)
        {
            RallaRenCommand cmdDataToSend = RallaRenCommand.TryParse(dataToSend);
            string locFunctionName = $"{nameof(Communicator)}.{nameof(SendCmdInternal)} ({m_device.Address}{(cmdDataToSend != null ? ", " + cmdDataToSend.Name : string.Empty)})";

            SendCmdReturn result = new SendCmdReturn();
            try
            {
                #region Send command

                // Sends with no cancellation token, so only the receive side is bounded by
                // timeout.
                await Connection.SendAsync(new ArraySegment<byte>(dataToSend, 0, dataToSend.Length), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);

                #endregion

                #region Receive command acknowledge

                int receivedBytes = 0;
                ArraySegment<byte> echoedBuffer;
                WebSocketReceiveResult receiveResult = null;
                do
                {
                    // Each frame is received into the unused tail of the shared buffer, starting
                    // at receivedBytes. That lets a fragmented message be reassembled in place.
                    echoedBuffer = new ArraySegment<byte>(m_receivedData, receivedBytes, m_receivedData.Length - receivedBytes);
                    try
                    {
                        // A new token source is created for every frame, so the timeout applies to
                        // each ReceiveAsync call separately, not to the whole message. A cancelled
                        // receive lands in the catch below and returns the default result: Result
                        // false and CommResult Err_Connection.
                        receiveResult = await Connection.ReceiveAsync(echoedBuffer, new CancellationTokenSource(timeout).Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return result;
                    }

                    if (receiveResult.EndOfMessage)
                    {
                        // A Close frame from the device is reported as Err_ConnectionClosed rather
                        // than a parse failure.
                        if (receiveResult.MessageType == WebSocketMessageType.Close)
                        {
                            result.CommResult = CommResults.Err_ConnectionClosed;                            
                            return result;
                        }
                    }
                    else
                    {
                        // Only non-final frames advance receivedBytes. The loop ends on the final
                        // frame, so its length is never needed afterwards.
                        receivedBytes += receiveResult.Count;
                        // The buffer grows by 512 KiB each time it fills. A first fill takes it
                        // from 1024 to 525312 bytes, the next to 1049600.
                        if (receivedBytes == m_receivedData.Length)
                        {
                            Array.Resize(ref m_receivedData, m_receivedData.Length + 524288);
                        }
                    }
                }
                while (!receiveResult.EndOfMessage);

                // The whole buffer is handed to TryParse, not just the received bytes. The bytes
                // after the message are zero because the finally block clears the buffer after
                // every exchange.
                result.Reply = RallaRenCommand.TryParse(m_receivedData);
                result.Result = result.Reply != null;

                #endregion
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, locFunctionName + ": Unable to receive command acknowledge");
            }
            finally
            {
                #region Cleanup

                // The buffer shrinks back to 1024 bytes and is zeroed after every call, even a
                // failed one. That way one large reply does not keep memory and no stale bytes
                // reach the next parse.
                if (m_receivedData.Length != 1024)
                {
                    Array.Resize(ref m_receivedData, 1024);
                }
                Array.Clear(m_receivedData, 0, m_receivedData.Length);

                #endregion
            }

            return result;
        }

        private class SendCmdReturn
        {
            public bool Result { get; set; }
            public RallaRenCommand Reply { get; set; }
            /// <summary>
            /// These defaults are the result of any early return. A successful exchange sets only
            /// Result and Reply, so CommResult still reads Err_Connection. Callers must check
            /// Result first and read CommResult only when Result is false.
            /// </summary>
            public CommResults CommResult { get; set; } = CommResults.Err_Connection;
        }

        #endregion

        #region SendProt2CmdWithIntegerReturn

        /// <summary>
        /// Sends specified command to device and expects an integer value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithIntegerReturn(UInt16 Header, UInt16 Command, ref int Result)
        {
            return SendProt2CmdWithIntegerReturn(Header, Command, Settings.Default.RallaRenDefaultTimeout, ref Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects an integer value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithIntegerReturn(UInt16 Header, UInt16 Command, int Timeout, ref int Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithIntegerReturn)}({m_device.Address})";

            // build command with required header and parameter length not known
            RallaRenCommand cmd = new RallaRenCommand(Header, Command);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // update result with value received from device
                if (reply.ParamLength != reply.Param.LongLength)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                    return CommResults.Err_Protocol;
                }

                // Narrowed to int with a cast, so values above int.MaxValue wrap to negative
                // numbers.
                Result = (int)reply.GetParamAsInteger();

                // The skip checks compare the command name as a string. Renaming a command would
                // bring its log line back.
                if (!LoggingSettings.Default.LogCBScreenShareWindow)
                {
                    if (cmd.Name == "GET_CB_SCREENSHARE_WINDOW")
                    {
                        return commRes; // skip detailed logging
                    }
                }
                if (!LoggingSettings.Default.LogCBLoginLevel)
                {
                    if (cmd.Name == "GET_CB_LOGIN_LEVEL")
                    {
                        return commRes; // skip detailed logging
                    }
                }

                if (!LoggingSettings.Default.LogVZ2MasterVolume)
                {
                    if (cmd.Name == "GET_VZ2_MASTER_VOLUME")
                    {
                        return commRes; // skip detailed logging
                    }
                }
                if (!LoggingSettings.Default.LogVZ2MasterMute)
                {
                    if (cmd.Name == "GET_VZ2_MASTER_MUTE")
                    {
                        return commRes; // skip detailed logging
                    }
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received '{Result}'");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithByteArrayReturn

        /// <summary>
        /// Sends specified command to device and expects a byte array value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayReturn(UInt16 Header, UInt16 Command, ref Byte[] Result)
        {
            return SendProt2CmdWithByteArrayReturn(Header, Command, Settings.Default.RallaRenDefaultTimeout, ref Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects a byte array value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayReturn(UInt16 Header, UInt16 Command, int Timeout, ref Byte[] Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithByteArrayReturn)}({m_device.Address})";

            // build command with required header and parameter length not known
            RallaRenCommand cmd = new RallaRenCommand(Header, Command);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // update result with value received from device
                if (reply.ParamLength != 0)
                {
                    if (reply.ParamLength != reply.Param.LongLength)
                    {
                        m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                        return CommResults.Err_Protocol;
                    }

                    // A caller's array of exactly the right length is overwritten in place.
                    // Otherwise Result is replaced by a new array and the caller's original is
                    // left untouched.
                    if (Result.Length != reply.ParamLength)
                    {
                        Result = new byte[reply.ParamLength];
                    }

                    // update result
                    Array.Copy(reply.Param, Result, (Int64)reply.ParamLength);
                }
                else
                {
                    if (Result.Length != 0)
                    {
                        Result = Array.Empty<byte>();
                    }
                }

                if (!LoggingSettings.Default.LogCBWindows3)
                {
                    if (cmd.Name == "GET_CB_WINDOWS3")
                    {
                        return commRes; // skip detailed logging
                    }
                }
                if (!LoggingSettings.Default.LogCBStatus)
                {
                    if (cmd.Name == "GET_CB_STATUS")
                    {
                        return commRes; // skip detailed logging
                    }
                }
                if (!LoggingSettings.Default.LogCBvCast)
                {
                    if (cmd.Name == "GET_CB_VCAST")
                    {
                        return commRes; // skip detailed logging
                    }
                }
                if (!LoggingSettings.Default.LogCBSimpleWindowsBasicPrivate)
                {
                    if (cmd.Name == "GET_CB_SIMPLE_WINDOWS_BASIC_PRIVATE")
                    {
                        return commRes; // skip detailed logging
                    }
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received {reply.ParamLength} bytes");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithByteParamWithByteArrayReturn

        /// <summary>
        /// Sends specified command to device and expects a byte array value as result
        /// The data type of the parameter will be set to BYTE
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteParamWithByteArrayReturn(UInt16 Header, UInt16 Command, Byte Param, ref Byte[] Result)
        {
            return SendProt2CmdWithByteParamWithByteArrayReturn(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, ref Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects a byte array value as result
        /// The data type of the parameter will be set to BYTE
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteParamWithByteArrayReturn(UInt16 Header, UInt16 Command, Byte Param, int Timeout, ref Byte[] Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithByteParamWithByteArrayReturn)}({m_device.Address})";

            // build command with required header and byte parameter
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, 1, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // update result with value received from device
                if (reply.ParamLength != 0)
                {
                    // The declared parameter length must match the received bytes; a mismatch is a
                    // protocol error, not a short copy.
                    if (reply.ParamLength != reply.Param.LongLength)
                    {
                        m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                        return CommResults.Err_Protocol;
                    }

                    if (Result.Length != reply.ParamLength)
                    {
                        Result = new byte[reply.ParamLength];
                    }

                    // update result
                    Array.Copy(reply.Param, Result, (Int64)reply.ParamLength);
                }
                else
                {
                    if (Result.Length != 0)
                    {
                        Result = Array.Empty<byte>();
                    }
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received {reply.ParamLength} bytes");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithByteArrayParamWithByteArrayReturn

        /// <summary>
        /// Sends specified command to device and expects a byte array value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayParamWithByteArrayReturn(UInt16 Header, UInt16 Command, Byte[] Param, ref Byte[] Result)
        {
            return SendProt2CmdWithByteArrayParamWithByteArrayReturn(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, ref Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects a byte array value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayParamWithByteArrayReturn(UInt16 Header, UInt16 Command, Byte[] Param, int Timeout, ref Byte[] Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithByteArrayParamWithByteArrayReturn)}({m_device.Address})";

            // build command with required header and parameter length not known
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // update result with value received from device
                if (reply.ParamLength != 0)
                {
                    if (reply.ParamLength != reply.Param.LongLength)
                    {
                        m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                        return CommResults.Err_Protocol;
                    }

                    if (Result.Length != reply.ParamLength)
                    {
                        Result = new byte[reply.ParamLength];
                    }

                    // update result
                    Array.Copy(reply.Param, Result, (Int64)reply.ParamLength);
                }
                else
                {
                    if (Result.Length != 0)
                    {
                        Result = Array.Empty<byte>();
                    }
                }

                if (!LoggingSettings.Default.LogCBPreviewPicture)
                {
                    if (cmd.Name == "GET_CB_PREVIEW_PICTURE")
                    {
                        return commRes; // skip detailed logging
                    }
                }
                if (!LoggingSettings.Default.LogCBContentPerOutput)
                {
                    if (cmd.Name == "GET_CB_CONTENT_PER_OUTPUT")
                    {
                        return commRes; // skip detailed logging
                    }
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received {reply.ParamLength} bytes");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithByteArrayParamWithUIntegerReturn

        /// <summary>
        /// Sends specified command to device and expects an unsigned int value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayParamWithUIntegerReturn(UInt16 Header, UInt16 Command, Byte[] Param, out UInt32 Result)
        {
            return SendProt2CmdWithByteArrayParamWithUIntegerReturn(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, out Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects an unsigned int value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayParamWithUIntegerReturn(UInt16 Header, UInt16 Command, Byte[] Param, int Timeout, out UInt32 Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithByteArrayParamWithUIntegerReturn)}({m_device.Address})";

            // Result is 0 whenever the call fails, so it is safe to read on every path.
            Result = 0;

            // build command with required header and parameter length not known
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // update result with value received from device
                if (reply.ParamLength != reply.Param.LongLength)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                    return CommResults.Err_Protocol;
                }

                Result = reply.GetParamAsInteger();

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received '{Result}'");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithUIntegerParamWithStringReturn

        /// <summary>
        /// Sends specified command to device and expects a string value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithUIntegerParamWithStringReturn(UInt16 Header, UInt16 Command, UInt32 Param, out String Result)
        {
            return SendProt2CmdWithUIntegerParamWithStringReturn(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, out Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects a string value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithUIntegerParamWithStringReturn(UInt16 Header, UInt16 Command, UInt32 Param, int Timeout, out String Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithUIntegerParamWithStringReturn)}({m_device.Address})";

            // Result stays empty when the call fails or the reply carries no parameter. A missing
            // parameter still returns NoError.
            Result = string.Empty;

            // build command with required header and 32bit parameter    
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, 4, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            // A reply without a parameter counts as success with an empty string.
            if (commRes == CommResults.NoError && reply.Param != null)
            {
                // update result with value received from device
                if (reply.ParamLength != reply.Param.LongLength)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                    return CommResults.Err_Protocol;
                }

                Result = reply.GetParamAsString();

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received '{Result}'");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithStringReturn

        /// <summary>
        /// Sends specified command to device and expects a string value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithStringReturn(UInt16 Header, UInt16 Command, ref String Result)
        {
            return SendProt2CmdWithStringReturn(Header, Command, Settings.Default.RallaRenDefaultTimeout, ref Result, true);
        }

        /// <summary>
        /// Sends specified command to device and expects a string value as result
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="Result">Will receive the response from the device (when return code = CommResults.NoError)</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithStringReturn(UInt16 Header, UInt16 Command, int Timeout, ref String Result, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithStringReturn)}({m_device.Address})";

            // build command with required header and parameter length not known
            RallaRenCommand cmd = new RallaRenCommand(Header, Command);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // update result with value received from device
                if (reply.Param != null && reply.ParamLength != reply.Param.LongLength)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, reported parameter length ({reply.ParamLength}) didn't match actual parameter length ({reply.Param.Length})");
                    return CommResults.Err_Protocol;
                }

                Result = reply.Param != null ? reply.GetParamAsString() : string.Empty;

                m_logger.Info($"{locFuncName}: {cmd.Name} sent, received '{Result}'");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithByteParameter

        public CommResults SendProt2CmdWithByteParameter(UInt16 Header, UInt16 Command, Byte Param)
        {
            return SendProt2CmdWithByteParameter(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, true);
        }

        /// <summary>
        /// Sends specified command to device with a BYTE parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteParameter(UInt16 Header, UInt16 Command, Byte Param, int Timeout, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithByteParameter)}({m_device.Address})";

            // build command
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, 1, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // check parameter field length
                if (reply.ParamLength != 0)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, invalid parameter length received ({reply.ParamLength} <> 0)");
                    return CommResults.Err_Connection;
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent with parameter value '{Param}' (BYTE)");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithUShortParameter

        public CommResults SendProt2CmdWithUShortParameter(UInt16 Header, UInt16 Command, UInt16 Param)
        {
            return SendProt2CmdWithUShortParameter(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, true);
        }

        /// <summary>
        /// Sends specified command to device with a USHORT parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithUShortParameter(UInt16 Header, UInt16 Command, UInt16 Param, int Timeout, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithUShortParameter)}({m_device.Address})";

            // build command
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, 2, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // check parameter field length
                if (reply.ParamLength != 0)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, invalid parameter length received ({reply.ParamLength} <> 0)");
                    return CommResults.Err_Connection;
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent with parameter value '{Param}' (USHORT)");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithUIntegerParameter

        public CommResults SendProt2CmdWithUIntegerParameter(UInt16 Header, UInt16 Command, UInt32 Param)
        {
            return SendProt2CmdWithUIntegerParameter(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, true);
        }

        /// <summary>
        /// Sends specified command to device with a UINT parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithUIntegerParameter(UInt16 Header, UInt16 Command, UInt32 Param, int Timeout, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithUIntegerParameter)}({m_device.Address})";

            // build command
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, 4, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // check parameter field length
                if (reply.ParamLength != 0)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, invalid parameter length received ({reply.ParamLength} <> 0)");
                    return CommResults.Err_Connection;
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent with parameter value '{Param}' (UINT)");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithByteArrayParameter

        /// <summary>
        /// Sends specified command to device with a byte array as parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayParameter(UInt16 Header, UInt16 Command, Byte[] Param)
        {
            return SendProt2CmdWithByteArrayParameter(Header, Command, Param, Settings.Default.RallaRenDefaultTimeout, true);
        }

        /// <summary>
        /// Sends specified command to device with a byte array as parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Param">Parameter to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithByteArrayParameter(UInt16 Header, UInt16 Command, Byte[] Param, int Timeout, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithByteArrayParameter)}({m_device.Address})";

            // build command
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, Param);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // check parameter field length
                if (reply.ParamLength != 0)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, invalid parameter length received ({reply.ParamLength} <> 0)");
                    return CommResults.Err_Connection;
                }

                if (!LoggingSettings.Default.LogCBMultipleEvents)
                {
                    if (cmd.Name == "SET_CB_MULTIPLE_EVENTS")
                    {
                        return commRes; // skip detailed logging
                    }
                }

                // Param must not be null here, because its length is logged.
                m_logger.Info($"{locFuncName}: {cmd.Name} sent with parameter length {Param.Length}");
            }

            return commRes;
        }

        #endregion

        #region SendProt2CmdWithNoParameter

        /// <summary>
        /// Sends specified command to device without any parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithNoParameter(UInt16 Header, UInt16 Command)
        {
            return SendProt2CmdWithNoParameter(Header, Command, Settings.Default.RallaRenDefaultTimeout, true);
        }

        /// <summary>
        /// Sends specified command to device without any parameter
        /// </summary>
        /// <param name="Header">Header of command to send</param>
        /// <param name="Command">Command to send</param>
        /// <param name="Timeout">Timeout (in ms) to keep retrying to receive a command acknowledge before giving up</param>
        /// <param name="HandleAccessToken">If true and login is required for this device, the access token is updated before sending the command</param>
        /// <returns>Communication result code</returns>
        public CommResults SendProt2CmdWithNoParameter(UInt16 Header, UInt16 Command, int Timeout, bool HandleAccessToken)
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(SendProt2CmdWithNoParameter)}({m_device.Address})";

            // build command
            RallaRenCommand cmd = new RallaRenCommand(Header, Command, (byte[])null);
            RallaRenCommand reply = null;

            CommResults commRes = SendProt2CmdToDevice(cmd, ref reply, Timeout, false, HandleAccessToken);
            if (commRes == CommResults.NoError)
            {
                // check parameter field length
                if (reply.ParamLength != 0)
                {
                    m_logger.Error($"{locFuncName}: {cmd.Name} failed, invalid parameter length received ({reply.ParamLength} <> 0)");
                    return CommResults.Err_Connection;
                }

                m_logger.Info($"{locFuncName}: {cmd.Name} sent");
            }

            return commRes;
        }

        #endregion

        #region Command Handling

        /// <summary>
        /// Gets the error as string
        /// </summary>
        /// <param name="result">The result to get the string</param>
        /// <returns></returns>
        public static string GetError(CommResults result)
        {
            switch (result)
            {
                case CommResults.NoError: return "No error";
                case CommResults.Err_Connection: return "Connection";
                case CommResults.Err_Application: return "Application";
                case CommResults.Err_Protocol: return "Protocol";
                case CommResults.Err_NotSupported: return "Not supported";
                case CommResults.Err_USBStickAndView: return "USB stick and view";
                case CommResults.Err_AuthRequired: return "Authentication required";
                case CommResults.Err_Streaming: return "Streaming";
                case CommResults.Err_PowerOff: return "Power off";
                case CommResults.Err_SIPAuthBusy: return "SIP busy";
                case CommResults.Err_SIPAuthRequired: return "SIP authentication";
                case CommResults.Err_ConnectionClosed: return "Connection closed by peer";
                case CommResults.Err_SSLNotSupported: return "SSL not supported";
                case CommResults.Err_Busy: return "Busy";
                default: return "Unknown error";
            }
        }

        /// <summary>
        /// Logs in the device (when required)
        /// </summary>
        /// <returns></returns>
        public CommResults LoginIfRequired()
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(LoginIfRequired)}({m_device.Address})";

            // Reset first so that every early error return leaves LoggedIn false.
            LoggedIn = false;

            // Check if remote password is required
            CommResults result = m_device.Commands.GetRemotePassword(m_device, out bool loginrequired);
            if (result != CommResults.NoError)
            {
                m_logger.Error(locFuncName + ": Failed to check if login is required (Error: " + GetError(result) + ")");
                return result;
            }

            // Check whether the current known access token is valid
            bool accessTokenValid = AccessToken != null;
            if (accessTokenValid)
            {
                result = ValidateAccessToken(out accessTokenValid);
                if (result != CommResults.NoError)
                {
                    m_logger.Error(locFuncName + ": Failed to validate access token (Error: " + GetError(result) + ")");
                    return result;
                }
            }

            if (loginrequired)
            {
                if (accessTokenValid)
                {
                    LoggedIn = true;
                    return CommResults.NoError;
                }
                else
                {
                    // Login handles the rest. A cancelled dialog returns NoError with LoggedIn
                    // false, so callers must check LoggedIn as well as the result.
                    return Login();
                }
            }

            result = UpdateAccessToken();
            if (result != CommResults.NoError)
            {
                m_logger.Error(locFuncName + ": Failed to get access token (Error: " + GetError(result) + ")");
                return result;
            }

            LoggedIn = true;
            return CommResults.NoError;
        }

        /// <summary>
        /// Logs in the device (this issues a dialog box requesting the login of the device)
        /// </summary>
        /// <returns></returns>
        private CommResults Login()
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(Login)}({m_device.Address})";

            LoggedIn = false;

            // LoggedIn is read right after ShowLogin, so it reflects the dialog only if the
            // callback has run by then. With no dialog service, LoggedIn stays false.
            m_dialogService?.ShowLogin(m_device, isvCastPINLogin: false,
                new Action<Prism.Services.Dialogs.IDialogResult>((dlgResult) =>
                {
                    LoggedIn = (dlgResult.Result == Prism.Services.Dialogs.ButtonResult.OK);
                }));

            if (!LoggedIn)
            {
                // A cancelled or missing dialog is not an error. The caller sees NoError with
                // LoggedIn false.
                return CommResults.NoError;
            }

            CommResults commResult = UpdateAccessToken();
            if (commResult != CommResults.NoError)
            {
                m_logger.Error(locFuncName + ": Failed to get access token (Error: " + GetError(commResult) + ")");
            }
            return commResult;
        }

        /// <summary>
        /// Validates the currently known access token of the device
        /// </summary>
        /// <param name="accessTokenValid"><c>true</c> if the current access token is valid</param>
        /// <returns></returns>
        public CommResults ValidateAccessToken(out bool accessTokenValid)
        {
            CommResults retVal = CommResults.NoError;

            if (AccessToken != null)
            {
                string locFuncName = $"{nameof(Communicator)}.{nameof(ValidateAccessToken)}";

                m_logger.Info($"{locFuncName}: Validating stored access token");

                retVal = m_device.Commands.SetAccessToken(m_device, AccessToken);
                if (retVal != CommResults.NoError)
                {
                    m_logger.Error(locFuncName + ": Failed to set access token (Error: " + GetError(retVal) + ")");
                    AccessToken = null;
                }
                else
                {
                    // Check if set on CB
                    retVal = m_device.Commands.GetLoginLevel(m_device, out AccessLevel loginLevel);
                    if (retVal != CommResults.NoError)
                    {
                        m_logger.Error(locFuncName + ": Failed to get login level (Error: " + GetError(retVal) + ")");
                        AccessToken = null;
                    }
                    else if (loginLevel == AccessLevel.None)
                    {
                        m_logger.Info(locFuncName + ": Access token is not valid, delete it");
                        AccessToken = null;
                    }
                }
            }

            // Read back from the store, so it is false whenever any step above deleted the token.
            accessTokenValid = AccessToken != null;
            return retVal;
        }

        /// <summary>
        /// Updates the access token of the device
        /// </summary>
        /// <returns></returns>
        public CommResults UpdateAccessToken()
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(UpdateAccessToken)}";

            CBAccessToken accessToken = null;
            CommResults commResult = m_device.Commands.GetAccessToken(m_device, ref accessToken);
            if (commResult == CommResults.NoError)
            {
                // Logs only whether a token existed before and after, never the token itself.
                m_logger.Info($"{locFuncName}: {(AccessToken != null ? "<token>" : "NULL")} -> {(accessToken != null ? "<token>" : "NULL")}");
                AccessToken = accessToken;
            }

            return commResult;
        }

        #endregion

        /// <summary>
        /// Generates the name for the access token credential for the device
        /// </summary>
        public void GenerateAccessTokenCredentialName()
        {
            m_accessTokenCredentialName = ACCESS_TOKEN_CREDENTIAL_PREFIX + m_device.SerialNumber;
        }

        /// <summary>
        /// Fills the array from the cryptographic random generator. The default length is HASH_SIZE
        /// (16).
        /// </summary>
        private static byte[] GenerateRandomByteArray(int length = HASH_SIZE)
        {
            byte[] randomByteArray = new byte[length];
            RandomNumberGenerator.Fill(randomByteArray);

            return randomByteArray;
        }

        /// <summary>
        /// Returns Unix seconds taken from the device's HTTP Date header, so the salt timestamp
        /// follows the device clock. If the response does not arrive within 500 ms, or the header
        /// is missing or cannot be parsed, it falls back to local time.
        /// </summary>
        private long GetDateFromHttpResponse()
        {
            string locFuncName = $"{nameof(Communicator)}.{nameof(GetDateFromHttpResponse)}({m_device.Address})";

            try
            {
                var httpClientHandler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true;
                    }
                };
                var client = new HttpClient(httpClientHandler);
                var t = Task.Run(() => client.GetAsync($"https://{m_device.Address}/"));
                // Waits at most 500 ms. The request itself keeps running on the thread pool after
                // a timeout.
                if (t.Wait(500))
                {
                    var response = t.Result;
                    var dateValue = response.Headers.GetValues("Date").FirstOrDefault();
                    DateTimeOffset headerDate = new DateTimeOffset(Convert.ToDateTime(dateValue));
                    return headerDate.ToUnixTimeSeconds();
                }
                m_logger.Warn($"{locFuncName}: Failed to get HTTP response in time -> Use local system time");
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{locFuncName}: Failed to get HTTP response -> Use local system time");
            }
            return DateTimeOffset.Now.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Sends an authentication token to the connected device (when supported)
        /// </summary>
        /// <returns>Authentication result</returns>
        public bool Authenticate()
        {
            // Runs a two-step Argon2id exchange. The client first proves knowledge of the shared
            // secret with a time-stamped salt. It then checks the device's challenge against its
            // own derivation over salt plus response. The result is stored in Authenticated.
            if (m_device.SupportsAuthentication)
            {
                string secret = string.Empty.Sy().St().U().Si().H().Sk().V().V().Sc().T().Sx().Sq().Sv().Su().D().U().Zero().Sg().Sm().Sv().Six().Zero().Sy().U().L().Seven().Sh().P().Ss().Q().Sr().G();

                byte[] password = Encoding.ASCII.GetBytes(secret);
                // HASH_SIZE (16) is used both as the salt length and as the Argon2 output length.
                byte[] salt = new byte[HASH_SIZE]; 

                long dateTime = GetDateFromHttpResponse();
                // The first four salt bytes hold the low 32 bits of the Unix time, most
                // significant byte first; 0x12345678 gives 12 34 56 78. Any bits above bit 31 are
                // dropped.
                salt[0] = (byte)((dateTime & 0xFF000000) >> 24);
                salt[1] = (byte)((dateTime & 0x00FF0000) >> 16);
                salt[2] = (byte)((dateTime & 0x0000FF00) >> 8);
                salt[3] = (byte)((dateTime & 0x000000FF));
                // The remaining 12 salt bytes come from the cryptographic random generator, so two
                // attempts in the same second still use different salts.
                Array.Copy(GenerateRandomByteArray(12), 0, salt, 4, 12);

                // Argon2id with 32768 KiB (32 MiB) of memory, 4 lanes and 4 passes, producing
                // HASH_SIZE (16) bytes. Changing any of these values changes every hash and
                // challenge result computed below.
                var argon2 = new Argon2id(password)
                {
                    MemorySize = ARGON2_MEM_COST,
                    DegreeOfParallelism = ARGON2_PARALLELISM,
                    Iterations = ARGON2_ITERATIONS,
                    Salt = salt
                };

                // The 16-byte hash sent to the device. challenge and response are preallocated to
                // 16 bytes to match.
                byte[] hash = argon2.GetBytes(HASH_SIZE);
                byte[] challenge = new byte[HASH_SIZE];
                byte[] response = new byte[HASH_SIZE];

                // Sends the 16-byte hash and the 16-byte salt. The device fills challenge and
                // response. Any command failure leaves the connection unauthenticated.
                if (m_device.Commands.StartAuthentication(m_device, hash, salt, ref challenge, ref response) != CommResults.NoError)
                {
                    Authenticated = false;
                    return Authenticated;
                }

                // 32 bytes: the 16-byte salt followed by the 16-byte response from the device. A
                // response longer than 16 bytes would not fit and Array.Copy would throw.
                byte[] saltChallenge = new byte[32];
                Array.Copy(salt, 0, saltChallenge, 0, salt.Length);
                Array.Copy(response, 0, saltChallenge, salt.Length, response.Length);

                // Same password and cost parameters as the first hash; only the salt changes.
                argon2.Salt = saltChallenge;
                byte[] responseChallenge = argon2.GetBytes(HASH_SIZE);

                // Authentication succeeds only if all 16 computed bytes equal the challenge
                // returned by the device. challenge must therefore hold at least 16 bytes.
                bool authenticated = true;
                for (int i = 0; i < responseChallenge.Length; ++i)
                {
                    if (responseChallenge[i] != challenge[i])
                    {
                        authenticated = false;
                        break;
                    }
                }
                Authenticated = authenticated;
            }
            else
            {
                // Devices without authentication support count as authenticated, so Connect
                // continues straight to token handling.
                if (!Authenticated)
                {
                    Authenticated = true;
                }
            }
            return Authenticated;
        }
    }
}
