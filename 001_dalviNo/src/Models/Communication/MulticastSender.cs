/*
 * Sends discovery requests by UDP multicast from one local interface. It binds a socket to
 * InterfaceAddress on a system-chosen port, turns multicast loopback off, and sets a TTL of 10. It
 * then sends two request strings, three times each, to the multicast IP and port from application
 * settings, pausing 50 ms after each pair. Errors are logged rather than thrown.
 */
using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace dalviNo.Models.Communication
{
    public class MulticastSender
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public MulticastSender(IPAddress address)
        {
            InterfaceAddress = address;
        }
        public IPAddress InterfaceAddress { get; set; }

        public void Send()
        {
            string locFunctionName = $"{nameof(MulticastSender)}.{nameof(Send)}({InterfaceAddress})";
            try
            {
                UdpClient udpSender = new UdpClient(AddressFamily.InterNetwork);

                // INFO: Set send/recv path to the appropriate interface
                udpSender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Port 0 lets the system pick any free local port.
                udpSender.Client.Bind(new IPEndPoint(InterfaceAddress, 0));

                // Setup multicast socket options
                udpSender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, false);
                udpSender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 10);
                IPEndPoint defaultIPEndPoint = new IPEndPoint(IPAddress.Parse(Properties.Settings.Default.MulticastIP), Properties.Settings.Default.MulticastPort);

                // Messages
                byte[] vzData = Encoding.UTF8.GetBytes("2_req_vz_list");
                byte[] wvData = Encoding.UTF8.GetBytes("wv_req_dev_list?v0.0");
                // Each pass sends both messages, so six datagrams go out over roughly 150 ms.
                for (int i = 0; i < 3; i++)
                {
                    udpSender.Send(vzData, vzData.Length, defaultIPEndPoint);
                    udpSender.Send(wvData, wvData.Length, defaultIPEndPoint);
                    Thread.Sleep(50);
                }
                udpSender.Close();
            }
            catch (Exception e)
            {
                m_logger.Error(e, locFunctionName + ": Error occurred while trying to send multicast request string");
            }
        }
    }
}
