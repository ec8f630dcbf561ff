// Stand-in for the Tmds.MDns package, which no registry serves here: the members that
// CanonDiscoverService calls, written from its callers. A browse asks for the service type once
// from every multicast interface (mDNS, 224.0.0.251:5353) and reports each service instance that
// an answer names, with its host (SRV), TXT entries and IPv4 addresses (A).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tmds.MDns
{
    public class ServiceAnnouncement
    {
        public string Hostname { get; internal set; }
        public NetworkInterface NetworkInterface { get; internal set; }
        public IList<IPAddress> Addresses { get; } = new List<IPAddress>();
        public IList<string> Txt { get; } = new List<string>();
    }

    public class ServiceAnnouncementEventArgs : EventArgs
    {
        public ServiceAnnouncement Announcement { get; }

        public ServiceAnnouncementEventArgs(ServiceAnnouncement announcement)
        {
            Announcement = announcement;
        }
    }

    public class ServiceBrowser
    {
        private const int TYPE_A = 1, TYPE_PTR = 12, TYPE_TXT = 16, TYPE_SRV = 33;
        private static readonly IPEndPoint MDNS_GROUP = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        private readonly List<UdpClient> clients = new List<UdpClient>();
        private SynchronizationContext context;

        public event EventHandler<ServiceAnnouncementEventArgs> ServiceAdded;

        /// <summary>
        /// Sends the question from an own port of each interface, so that responders answer that
        /// socket directly (RFC 6762 6.7) and the answer tells on which interface it was heard.
        /// </summary>
        public void StartBrowse(string serviceType, bool useSynchronizationContext = true)
        {
            context = useSynchronizationContext ? SynchronizationContext.Current : null;
            string serviceName = serviceType + ".local";
            byte[] query = Query(serviceName);
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var address = nic.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                {
                    continue;
                }
                // Binds a free port on the interface address and never joins the mDNS group, so
                // only answers sent straight back to this socket are heard; Tmds.MDns listens on
                // the group itself and also reports services announced without being asked.
                var client = new UdpClient(new IPEndPoint(address, 0));
                try
                {
                    client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                    client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                    client.Send(query, query.Length, MDNS_GROUP);
                }
                catch (SocketException)
                {
                    client.Close();
                    continue;
                }
                lock (clients)
                {
                    clients.Add(client);
                }
                Task.Run(() => Receive(client, nic, serviceName));
            }
        }

        public void StopBrowse()
        {
            lock (clients)
            {
                foreach (var client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        private async Task Receive(UdpClient client, NetworkInterface nic, string serviceName)
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await client.ReceiveAsync();
                }
                catch (Exception)
                {
                    return; // closed by StopBrowse
                }
                List<ServiceAnnouncement> announcements;
                try
                {
                    announcements = Parse(received.Buffer, serviceName, nic);
                }
                catch (Exception)
                {
                    continue; // not a readable DNS message
                }
                // Every answer raises ServiceAdded again for each instance it names, so one
                // service can be reported many times, and no removal or change is ever raised;
                // Tmds.MDns reports an instance as added once and later through ServiceChanged or
                // ServiceRemoved.
                foreach (var announcement in announcements)
                {
                    var args = new ServiceAnnouncementEventArgs(announcement);
                    if (context != null)
                    {
                        context.Post(_ => ServiceAdded?.Invoke(this, args), null);
                    }
                    else
                    {
                        ServiceAdded?.Invoke(this, args);
                    }
                }
            }
        }

        /// <summary>One question, PTR records of the name, class IN.</summary>
        private static byte[] Query(string name)
        {
            var packet = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.Split('.'))
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet.AddRange(new byte[] { 0, 0, TYPE_PTR, 0, 1 });
            return packet.ToArray();
        }

        /// <summary>
        /// Reads the records of all sections of an answer: PTR of the service name give the
        /// instances, SRV their host, TXT their entries, A the addresses of the hosts. Instances
        /// without SRV are left out.
        /// </summary>
        private static List<ServiceAnnouncement> Parse(byte[] packet, string serviceName, NetworkInterface nic)
        {
            var result = new List<ServiceAnnouncement>();
            if ((packet[2] & 0x80) == 0)
            {
                return result; // a question
            }
            int offset = 12;
            for (int i = 0; i < Word(packet, 4); i++)
            {
                ReadName(packet, ref offset);
                offset += 4;
            }
            var instances = new List<string>();
            var hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var txts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var addresses = new Dictionary<string, List<IPAddress>>(StringComparer.OrdinalIgnoreCase);
            int records = Word(packet, 6) + Word(packet, 8) + Word(packet, 10);
            for (int i = 0; i < records; i++)
            {
                string name = ReadName(packet, ref offset);
                int type = Word(packet, offset);
                int data = offset + 10;
                offset = data + Word(packet, offset + 8);
                switch (type)
                {
                    case TYPE_PTR:
                        if (string.Equals(name, serviceName, StringComparison.OrdinalIgnoreCase))
                        {
                            instances.Add(ReadName(packet, ref data));
                        }
                        break;
                    case TYPE_SRV:
                        data += 6; // priority, weight, port
                        hosts[name] = ReadName(packet, ref data);
                        break;
                    case TYPE_TXT:
                        var entries = new List<string>();
                        for (; data < offset; data += packet[data] + 1)
                        {
                            if (packet[data] > 0)
                            {
                                entries.Add(Encoding.UTF8.GetString(packet, data + 1, packet[data]));
                            }
                        }
                        txts[name] = entries;
                        break;
                    case TYPE_A:
                        if (!addresses.ContainsKey(name))
                        {
                            addresses[name] = new List<IPAddress>();
                        }
                        addresses[name].Add(new IPAddress(packet.Skip(data).Take(4).ToArray()));
                        break;
                }
            }
            foreach (var instance in instances.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!hosts.TryGetValue(instance, out string host))
                {
                    continue;
                }
                var announcement = new ServiceAnnouncement { Hostname = host, NetworkInterface = nic };
                if (addresses.TryGetValue(host, out var hostAddresses))
                {
                    hostAddresses.ForEach(announcement.Addresses.Add);
                }
                if (txts.TryGetValue(instance, out var entries))
                {
                    entries.ForEach(announcement.Txt.Add);
                }
                result.Add(announcement);
            }
            return result;
        }

        private static int Word(byte[] packet, int offset)
        {
            return (packet[offset] << 8) | packet[offset + 1];
        }

        /// <summary>A domain name at offset, following compression pointers; offset moves past it.</summary>
        private static string ReadName(byte[] packet, ref int offset)
        {
            var labels = new List<string>();
            int position = offset;
            bool jumped = false;
            for (int jumps = 0; jumps < 64;)
            {
                int length = packet[position];
                if (length == 0)
                {
                    if (!jumped)
                    {
                        offset = position + 1;
                    }
                    return string.Join(".", labels);
                }
                if ((length & 0xC0) == 0xC0)
                {
                    if (!jumped)
                    {
                        offset = position + 2;
                    }
                    jumped = true;
                    jumps++;
                    position = ((length & 0x3F) << 8) | packet[position + 1];
                }
                else
                {
                    labels.Add(Encoding.UTF8.GetString(packet, position + 1, length));
                    position += length + 1;
                }
            }
            throw new InvalidDataException("name pointers loop");
        }
    }
}
