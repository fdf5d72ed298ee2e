/*
 * Declares a subject holding reconnect state: the failed device's address, a cancel flag, whether
 * a reconnect is under way, and its result.
 */
using System.Net;
using dalviNo.Services;

namespace dalviNo.Interfaces
{
    public interface IReconnectDeviceService : ISubject
    {
        IPAddress FailedDeviceAddress { get; set; }
        bool CancelReconnect { get; set; }
        bool IsReconnecting { get; set; }
        ReconnectDeviceResult ReconnectResult { get; set; }
    }
}
