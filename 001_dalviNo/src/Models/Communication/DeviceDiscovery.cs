using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using dalviNo.Helper;
using dalviNo.Properties;

namespace dalviNo.Models.Communication
{
    /// <summary>
    /// Network discovery: the discovery requests go out (by multicast from every interface, or to
    /// given addresses), the devices answer to the discovery port, where a listener joined to the
    /// multicast group takes every answer. Each answering address is then identified with
    /// DeviceDiscoveryHelper.GetDeviceWithRallaRen.
    /// </summary>
    public class DeviceDiscovery
    {
        /// <summary>
        /// How long answers are collected after the requests went out (ms).
        /// </summary>
        private const int ANSWER_TIME = 500;
        private static readonly string[] REQUESTS = { "2_req_vz_list", "wv_req_dev_list?v0.0" };

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly object m_lockObj = new object();
        private UDPState m_state;
        private readonly HashSet<IPAddress> m_answeredAddresses = new HashSet<IPAddress>();

        /// <summary>
        /// True while a discovery round runs.
        /// </summary>
        public bool CurrentlyActive { get; private set; }

        /// <summary>
        /// Opens the listener on the discovery port and joins the multicast group on every
        /// interface.
        /// </summary>
        public void Start()
        {
            lock (m_lockObj)
            {
                if (m_state != null)
                {
                    return;
                }
                try
                {
                    UdpClient client = new UdpClient(AddressFamily.InterNetwork);
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.Client.Bind(new IPEndPoint(IPAddress.Any, Settings.Default.MulticastPort));
                    IPAddress group = IPAddress.Parse(Settings.Default.MulticastIP);
                    foreach (IPAddress interfaceAddress in NetworkHelper.GetNetworkInterfaceAddresses())
                    {
                        client.JoinMulticastGroup(group, interfaceAddress);
                    }
                    m_state = new UDPState { Client = client };
                    client.BeginReceive(OnReceive, m_state);
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, $"{nameof(DeviceDiscovery)}.{nameof(Start)}: Failed to open the discovery listener");
                }
            }
        }

        public void Stop()
        {
            lock (m_lockObj)
            {
                m_state?.Client.Close();
                m_state = null;
            }
        }

        /// <summary>
        /// Asks all devices by multicast (when useMulticast) and returns the devices that answered
        /// since the last round.
        /// </summary>
        public IEnumerable<Device> DiscoverDevices(bool useMulticast)
        {
            Collection<IPAddress> interfaceAddresses = NetworkHelper.GetNetworkInterfaceAddresses();
            return RunRound(() =>
            {
                if (useMulticast)
                {
                    Parallel.ForEach(interfaceAddresses, address => new MulticastSender(address).Send());
                }
            }).Select(answer => answer.Device).ToList();
        }

        /// <summary>
        /// Sends the discovery requests to each address from every local interface. A device that
        /// answers from another address gets the asked one as ManualDeviceDiscoveryAddress.
        /// </summary>
        public List<Device> DiscoverDevices(List<IPAddress> addresses, Collection<IPAddress> localAddresses)
        {
            List<Device> devices = new List<Device>();
            foreach (IPAddress address in addresses)
            {
                foreach (var answer in RunRound(() => SendRequests(address, localAddresses)))
                {
                    if (!answer.Address.Equals(address))
                    {
                        answer.Device.ManualDeviceDiscoveryAddress = address;
                    }
                    devices.Add(answer.Device);
                }
            }
            return devices;
        }

        /// <summary>
        /// Identifies each address directly with the device protocol, without the discovery
        /// requests.
        /// </summary>
        public List<Device> DiscoverDevices(List<IPAddress> addresses)
        {
            Task<Device>[] tasks = addresses.Select(address => Task.Run(() => DeviceDiscoveryHelper.GetDeviceWithRallaRen(address))).ToArray();
            Task.WaitAll(tasks);
            return tasks.Select(task => task.Result).Where(dev => dev != null).ToList();
        }

        /// <summary>
        /// Runs one round: clears the answers, sends, waits for the answers and identifies each
        /// answering address.
        /// </summary>
        private List<(IPAddress Address, Device Device)> RunRound(Action send)
        {
            lock (m_lockObj)
            {
                CurrentlyActive = true;
                try
                {
                    lock (m_answeredAddresses)
                    {
                        m_answeredAddresses.Clear();
                    }
                    send();
                    Thread.Sleep(ANSWER_TIME);

                    IPAddress[] answered;
                    lock (m_answeredAddresses)
                    {
                        answered = m_answeredAddresses.ToArray();
                    }
                    var tasks = answered.Select(address => (address, Task.Run(() => DeviceDiscoveryHelper.GetDeviceWithRallaRen(address)))).ToArray();
                    Task.WaitAll(tasks.Select(t => t.Item2).ToArray());
                    return tasks.Where(t => t.Item2.Result != null).Select(t => (t.address, t.Item2.Result)).ToList();
                }
                finally
                {
                    CurrentlyActive = false;
                }
            }
        }

        private static void SendRequests(IPAddress address, Collection<IPAddress> localAddresses)
        {
            IPEndPoint target = new IPEndPoint(address, Settings.Default.MulticastPort);
            foreach (IPAddress localAddress in localAddresses)
            {
                try
                {
                    using UdpClient sender = new UdpClient(new IPEndPoint(localAddress, 0));
                    foreach (string request in REQUESTS)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(request);
                        sender.Send(data, data.Length, target);
                    }
                }
                catch (Exception ex)
                {
                    m_logger.Warn(ex, $"{nameof(DeviceDiscovery)}.{nameof(SendRequests)}({address}): Failed to send from {localAddress}");
                }
            }
        }

        /// <summary>
        /// Takes every datagram except the discovery requests of other clients as an answer of its
        /// sender.
        /// </summary>
        private void OnReceive(IAsyncResult result)
        {
            UDPState state = (UDPState)result.AsyncState;
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try
            {
                data = state.Client.EndReceive(result, ref sender);
            }
            catch (ObjectDisposedException)
            {
                return; // stopped
            }
            catch (SocketException ex)
            {
                m_logger.Warn(ex, $"{nameof(DeviceDiscovery)}.{nameof(OnReceive)}: Receive failed");
                data = null;
            }

            if (data != null)
            {
                string text = Encoding.UTF8.GetString(data);
                if (!REQUESTS.Any(request => text.StartsWith(request.Split('?')[0])))
                {
                    lock (m_answeredAddresses)
                    {
                        m_answeredAddresses.Add(sender.Address);
                    }
                }
            }

            try
            {
                state.Client.BeginReceive(OnReceive, state);
            }
            catch (ObjectDisposedException)
            {
                // stopped
            }
        }
    }
}
