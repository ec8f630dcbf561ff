using JalveRen.Utils;
using static JalveRen.Utils.HttpRequests;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace JalveRen.Services
{
    /// <summary>
    /// Finds AXIS cameras with SSDP: an M-SEARCH for the AXIS basic service goes to the UPnP
    /// multicast group from every network interface, and each camera that answers is read from
    /// the device description its LOCATION header names.
    /// </summary>
    public class AxisDiscoverService : DiscoverServiceBase
    {
        private static readonly IPEndPoint SsdpEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        private static readonly string SearchTarget = "urn:axis-com:service:BasicService:1";
        private static readonly byte[] SearchRequest = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n"
            + "MAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + SearchTarget + "\r\n\r\n");
        private static readonly XNamespace UpnpDevice = "urn:schemas-upnp-org:device-1-0";

        protected long DiscoveringFlag;
        /// <summary>
        /// Read and written through Interlocked: the search loops poll it while the caller clears it.
        /// </summary>
        protected bool IsDiscovering
        {
            get { return Interlocked.Read(ref DiscoveringFlag) == 1; }
            set { Interlocked.Exchange(ref DiscoveringFlag, value ? 1 : 0); }
        }

        private readonly List<Task> SearchTasks = new List<Task>();
        private readonly List<Task> DescriptionTasks = new List<Task>();
        // Descriptions already read in this run, so that repeated answers are read once.
        private readonly ConcurrentDictionary<string, bool> Locations = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Searches for timeout ms, reporting progress once a second, and returns when every
        /// description that arrived has been read.
        /// </summary>
        public override async Task Discover(int timeout = 1000)
        {
            if (IsDiscovering)
            {
                return;
            }
            Start();
            int count = Math.Max(timeout / 1000, 1);
            for (int i = 1; i <= count; ++i)
            {
                await Task.Delay(timeout / count);
                ProgressUpdate?.Invoke(this, i * 100 / count);
            }
            Stop();
            Task[] reading;
            lock (DescriptionTasks)
            {
                reading = DescriptionTasks.ToArray();
            }
            await Task.WhenAll(reading);
        }

        /// <summary>
        /// Asks the camera at the address for its brand, model and serial number (param.cgi);
        /// null when it does not answer within timeout ms or refuses the login.
        /// </summary>
        public override async Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000)
        {
            var uri = new Uri(new CameraUrlBuilder(address).Path("/axis-cgi/param.cgi")
                .AppendParameter("action", "list")
                .AppendParameter("group", "root.Brand.Brand,root.Brand.ProdShortName,root.Brand.ProdFullName,root.Properties.System.SerialNumber")
                .Build("&"));
            try
            {
                var request = HttpRequests.GetAsync2(uri, user, password);
                if (await Task.WhenAny(request, Task.Delay(timeout)) != request)
                {
                    return null;
                }
                using (var res = await request)
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    var values = new Dictionary<string, string>();
                    foreach (var line in (await res.Content.ReadAsStringAsync()).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var index = line.IndexOf('=');
                        if (index > 0)
                        {
                            values[line.Substring(0, index)] = line.Substring(index + 1);
                        }
                    }
                    if (!values.TryGetValue("root.Properties.System.SerialNumber", out var serial))
                    {
                        return null;
                    }
                    values.TryGetValue("root.Brand.Brand", out var brand);
                    values.TryGetValue("root.Brand.ProdShortName", out var model);
                    values.TryGetValue("root.Brand.ProdFullName", out var name);
                    return new AxisDiscoveredDevice(address, serial, brand, model, name, "0.0.0.0");
                }
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "DiscoverAddress {0}", address);
                return null;
            }
        }

        /// <summary>
        /// Starts one search loop per IPv4 interface; they run until Stop.
        /// </summary>
        public override void Start()
        {
            if (IsDiscovering)
            {
                return;
            }
            var netIfService = new NetworkInterfaceService();
            netIfService.DiscoverInterface();
            IsDiscovering = true;
            Locations.Clear();
            SearchTasks.Clear();
            lock (DescriptionTasks)
            {
                DescriptionTasks.Clear();
            }
            foreach (var address in netIfService.InterfaceAddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork))
            {
                SearchTasks.Add(Task.Run(() => SearchProcess(address)));
            }
        }

        /// <summary>
        /// Ends the search loops (each within its 100 ms receive timeout) and waits for them, so
        /// that a following Start begins afresh.
        /// </summary>
        public override void Stop()
        {
            IsDiscovering = false;
            Task.WaitAll(SearchTasks.ToArray());
        }

        private void SearchProcess(IPAddress interfaceAddress)
        {
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(interfaceAddress, 0)))
                {
                    udp.Client.ReceiveTimeout = 100;
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, interfaceAddress.GetAddressBytes());
                    udp.Send(SearchRequest, SearchRequest.Length, SsdpEndPoint);
                    var sw = Stopwatch.StartNew();
                    while (IsDiscovering)
                    {
                        byte[] received;
                        IPEndPoint remote = null;
                        try
                        {
                            // The search is sent again every 10 seconds, for cameras that start later.
                            if (sw.ElapsedMilliseconds >= 10000)
                            {
                                udp.Send(SearchRequest, SearchRequest.Length, SsdpEndPoint);
                                sw.Restart();
                            }
                            received = udp.Receive(ref remote);
                        }
                        catch (SocketException)
                        {
                            continue;
                        }
                        var headers = ParseHeaders(Encoding.UTF8.GetString(received));
                        if (headers.TryGetValue("ST", out var st) && st == SearchTarget
                            && headers.TryGetValue("LOCATION", out var location) && Locations.TryAdd(location, true))
                        {
                            lock (DescriptionTasks)
                            {
                                DescriptionTasks.Add(ReadDescription(location, interfaceAddress.ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "interface {0} : search failed", interfaceAddress);
            }
        }

        /// <summary>
        /// Header lines of an SSDP answer; names upper-cased.
        /// </summary>
        private static Dictionary<string, string> ParseHeaders(string message)
        {
            var headers = new Dictionary<string, string>();
            foreach (var line in message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                var index = line.IndexOf(':');
                if (index > 0)
                {
                    headers[line.Substring(0, index).Trim().ToUpper()] = line.Substring(index + 1).Trim();
                }
            }
            return headers;
        }

        /// <summary>
        /// Reads the UPnP device description; the camera's address is the host of its location.
        /// </summary>
        private async Task ReadDescription(string location, string destination)
        {
            try
            {
                using (var res = await HttpRequests.GetAsync(location))
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        return;
                    }
                    var device = XDocument.Parse(await res.Content.ReadAsStringAsync()).Root.Element(UpnpDevice + "device");
                    DiscoverUpdate?.Invoke(this, new AxisDiscoveredDevice(new Uri(location).Host,
                        (string)device.Element(UpnpDevice + "serialNumber"),
                        (string)device.Element(UpnpDevice + "manufacturer"),
                        (string)device.Element(UpnpDevice + "modelName"),
                        (string)device.Element(UpnpDevice + "friendlyName"),
                        destination));
                }
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "description {0} unreadable", location);
            }
        }
    }
}
