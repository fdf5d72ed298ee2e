/*
 * Result codes of the device communication layer, with zero for success and a negative value for
 * each kind of failure.
 */
namespace dalviNo.Models.Communication;
/// <summary>
/// Encapsulates communication results from communication layer
/// </summary>
public enum CommResults : int
{
    NoError = 0,
    /// <summary>
    /// OK, Ok and Success are aliases of NoError, so all four compare equal to 0.
    /// </summary>
    OK = NoError,
    Ok = NoError,
    Success = NoError,
    Err_Connection = -1,
    Err_Application = -2,
    Err_Protocol = -3,
    Err_NotSupported = -4,
    Err_USBStickAndView = -5,
    Err_AuthRequired = -6,
    Err_Streaming = -7,
    Err_PowerOff = -8,
    Err_SIPAuthBusy = -9,
    Err_SIPAuthRequired = -10,
    Err_SSLNotSupported = -11,
    Err_Busy = -12,
    Err_ConnectionClosed = -200
}
