/*
 * Holds the state of a device reconnect attempt: the failed address, a cancel flag, whether it is
 * reconnecting, and the outcome. Setting the outcome also calls the inherited Notify.
 */
namespace dalviNo.Services
{
    using System.Net;
    using dalviNo.Interfaces;
    using dalviNo.Models;

    /**
     * 재연결 관련 서비스
     */

    public class ReconnectDeviceService : Subject, IReconnectDeviceService
    {
        private bool m_isReconnecting;
        /// <summary>
        /// Starts as Undefined until a result is assigned.
        /// </summary>
        private ReconnectDeviceResult m_reconnectResult = ReconnectDeviceResult.Undefined;

        public IPAddress FailedDeviceAddress { get; set; }
        public bool CancelReconnect { get; set; }
        public bool IsReconnecting
        {
            get { return m_isReconnecting;}
            set { SetProperty(ref m_isReconnecting, value); }
        }

        public ReconnectDeviceResult ReconnectResult
        {
            get { return m_reconnectResult; }
            set
            {
                // The field is stored before Notify runs, so code reacting to Notify reads the new
                // result. IsReconnecting does not call Notify.
                SetProperty(ref m_reconnectResult, value);
                Notify();
            }
        }
    }
}
