/*
 * Declares the contract for one device connection over a ClientWebSocket. It covers connecting,
 * authenticating and logging in, keeping an access token, and sending Prot2 commands identified by
 * a ushort header and command pair. The SendProt2Cmd helpers differ only in what they send
 * (nothing, a byte, ushort, uint or byte array) and what they read back (int, uint, string or byte
 * array). Each comes as a short overload and a longer one that adds a timeout and a
 * HandleAccessToken flag, plus a retry flag for SendProt2CmdToDevice. Outcomes are CommResults,
 * with any payload returned through a ref or out parameter.
 */
using System.Net.WebSockets;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;

namespace dalviNo.Interfaces
{
    public interface ICommunicator
    {
        #region Attributes/Properties

        /// <summary>
        /// Settable from outside, unlike the read-only connection flags at the end.
        /// </summary>
        CBAccessToken AccessToken { get; set; }

        #endregion

        #region Methods

        bool Authenticate();
        /// <summary>
        /// Both flags default to true, so Connect(timeout) on its own also asks for token handling
        /// and authentication.
        /// </summary>
        bool Connect(int timeout, bool handleAccessToken = true, bool authenticateConnection = true);
        bool Disconnect(bool abort = false);
        /// <summary>
        /// Device.SerialNumber's setter calls this after every change, so the credential name is
        /// regenerated whenever the serial number changes.
        /// </summary>
        void GenerateAccessTokenCredentialName();
        CommResults LoginIfRequired();
        /// <summary>
        /// Unlike the Prot2 helpers, this takes an already built byte array and returns a bool in
        /// addition to the out CommResults and reply.
        /// </summary>
        bool SendCmd(byte[] dataToSend, int timeout, bool useLock, out CommResults commResult, out RallaRenCommand reply);
        CommResults SendProt2CmdToDevice(RallaRenCommand CmdToSend, ref RallaRenCommand Reply);
        CommResults SendProt2CmdToDevice(RallaRenCommand CmdToSend, ref RallaRenCommand Reply, int Timeout, bool IsRetry, bool HandleAccessToken);
        CommResults SendProt2CmdWithByteArrayParameter(ushort Header, ushort Command, byte[] Param);
        CommResults SendProt2CmdWithByteArrayParameter(ushort Header, ushort Command, byte[] Param, int Timeout, bool HandleAccessToken);
        /// <summary>
        /// Byte-array results are ref parameters, so the caller must assign the variable before the
        /// call; the uint and string-returning variants use out instead.
        /// </summary>
        CommResults SendProt2CmdWithByteArrayParamWithByteArrayReturn(ushort Header, ushort Command, byte[] Param, int Timeout, ref byte[] Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithByteArrayParamWithByteArrayReturn(ushort Header, ushort Command, byte[] Param, ref byte[] Result);
        CommResults SendProt2CmdWithByteArrayParamWithUIntegerReturn(ushort Header, ushort Command, byte[] Param, int Timeout, out uint Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithByteArrayParamWithUIntegerReturn(ushort Header, ushort Command, byte[] Param, out uint Result);   
        CommResults SendProt2CmdWithByteArrayReturn(ushort Header, ushort Command, int Timeout, ref byte[] Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithByteArrayReturn(ushort Header, ushort Command, ref byte[] Result);
        CommResults SendProt2CmdWithByteParameter(ushort Header, ushort Command, byte Param);
        CommResults SendProt2CmdWithByteParameter(ushort Header, ushort Command, byte Param, int Timeout, bool HandleAccessToken);
        CommResults SendProt2CmdWithByteParamWithByteArrayReturn(ushort Header, ushort Command, byte Param, int Timeout, ref byte[] Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithByteParamWithByteArrayReturn(ushort Header, ushort Command, byte Param, ref byte[] Result);
        CommResults SendProt2CmdWithIntegerReturn(ushort Header, ushort Command, int Timeout, ref int Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithIntegerReturn(ushort Header, ushort Command, ref int Result);
        CommResults SendProt2CmdWithNoParameter(ushort Header, ushort Command);
        CommResults SendProt2CmdWithNoParameter(ushort Header, ushort Command, int Timeout, bool HandleAccessToken);
        CommResults SendProt2CmdWithStringReturn(ushort Header, ushort Command, int Timeout, ref string Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithStringReturn(ushort Header, ushort Command, ref string Result);
        CommResults SendProt2CmdWithUIntegerParameter(ushort Header, ushort Command, uint Param);
        CommResults SendProt2CmdWithUIntegerParameter(ushort Header, ushort Command, uint Param, int Timeout, bool HandleAccessToken);
        CommResults SendProt2CmdWithUIntegerParamWithStringReturn(ushort Header, ushort Command, uint Param, int Timeout, out string Result, bool HandleAccessToken);
        CommResults SendProt2CmdWithUIntegerParamWithStringReturn(ushort Header, ushort Command, uint Param, out string Result);
        CommResults SendProt2CmdWithUShortParameter(ushort Header, ushort Command, ushort Param);
        CommResults SendProt2CmdWithUShortParameter(ushort Header, ushort Command, ushort Param, int Timeout, bool HandleAccessToken);
        CommResults UpdateAccessToken();
        /// <summary>
        /// Token validity comes back in the out flag, separately from the returned CommResults.
        /// </summary>
        CommResults ValidateAccessToken(out bool accessTokenValid);

        /// <summary>
        /// The underlying ClientWebSocket is exposed read-only, like the connection, authentication
        /// and login flags below.
        /// </summary>
        ClientWebSocket Connection { get; }
        bool Connected { get; }
        bool Authenticated { get; }
        bool LoggedIn { get; }

        #endregion
    }
}
