/*
 * Discovers IPRO cameras in two ways: by broadcasting a UDP query on every local interface and
 * collecting the key=value answers, or by fetching one camera's getinfo page over HTTP. Both paths
 * parse the text through IProDiscoveredDevice and drop answers that carry no serial. Start
 * launches one receive task per interface address. Stop clears a shared flag that those tasks
 * poll, then blocks until they finish. Discover wraps Start and Stop with once-a-second progress
 * reports, and found devices are raised through DiscoverUpdate from worker threads, tagged with
 * the interface they were heard on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveRen.Utils;

namespace JalveRen.Services
{
    /// <summary>
    /// An IPRO camera as its discovery answer or its getinfo page describes it ("key=value" lines:
    /// serial, model and, in the discovery answer, ip); address, when given, is the camera's address.
    /// </summary>
    public class IProDiscoveredDevice : IDiscoveredDevice
    {
        public IProDiscoveredDevice(string answer, string address, string destAddress)
        {
            this.address = address;
            // Splitting on both CR and LF with empty entries removed reads CRLF and LF answers
            // alike. Lines with no '=' or a leading '=' are skipped and unknown keys are ignored.
            // A repeated serial or model keeps the last value.
            foreach (var line in answer.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = line.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }
                var value = line.Substring(index + 1).Trim();
                switch (line.Substring(0, index).Trim())
                {
                    case "serial":
                        SerialNumber = value;
                        break;
                    case "model":
                        RawModelName = value;
                        break;
                    case "ip":
                        // A given address wins over the answer's ip line, and once an address is
                        // set the first ip line is kept, e.g. lines ip=a then ip=b give a.
                        this.address = this.address ?? value;
                        break;
                }
            }
            Destination = destAddress;
        }

        private readonly string address;

        /// <summary>
        /// A link-local address is reported only through LinklocalAddress and any other only
        /// through IPAddress; the other property is empty.
        /// </summary>
        public string IPAddress => IPCalc.IsLinkLocalAddress(address) ? "" : address;
        public string LinklocalAddress => IPCalc.IsLinkLocalAddress(address) ? address : "";
        public string SerialNumber { get; }
        public string InvalidIPAddress => "no";
        public string DnsName => "";
        public string Brand => "";
        public string RawModelName { get; }
        public string Name => "IPRO " + RawModelName;
        public string Destination { get; }

        public string GetModelName() => Name;
    }

    /// <summary>
    /// Finds IPRO cameras by a UDP broadcast of DISCOVERY_QUERY to DISCOVERY_PORT from every
    /// interface; each camera answers the sender with "key=value" lines (serial, model, ip).
    /// </summary>
    public class IProDiscoverService : DiscoverServiceBase
    {
        public const int DISCOVERY_PORT = 10670;
        public const string DISCOVERY_QUERY = "DISCOVER";

        private readonly List<IPAddress> interfaceAddresses;
        private readonly List<Task> tasks = new List<Task>();
        private long discoveringFlag;

        private bool IsDiscovering
        {
            // Read and written through Interlocked because worker tasks poll the flag while Start
            // and Stop change it from the caller's thread.
            get { return Interlocked.Read(ref discoveringFlag) == 1; }
            set { Interlocked.Exchange(ref discoveringFlag, value ? 1 : 0); }
        }

        public IProDiscoverService(NetworkInterfaceService netIfService)
        {
            if (netIfService == null)
            {
                netIfService = new NetworkInterfaceService();
                netIfService.DiscoverInterface();
            }
            interfaceAddresses = netIfService.InterfaceAddressList;
        }

        public override async Task Discover(int timeout = 1000)
        {
            Start();
            // progress once a second, the last step shorter, e.g. 66, 100 for 1500
            for (var i = 1; i <= (timeout + 999) / 1000; i++)
            {
                await Task.Delay(Math.Min(1000, timeout - (i - 1) * 1000));
                ProgressUpdate?.Invoke(this, Math.Min(timeout, i * 1000) * 100 / timeout);
            }
            Stop();
            // Stop has already blocked until the tasks ended, so this await completes without
            // further delay.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Reads the getinfo page of the camera at address; null when it does not answer with it.
        /// timeout is not used.
        /// </summary>
        public override async Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000)
        {
            try
            {
                var url = new Uri(new HttpRequests.CameraUrlBuilder(address).Path("/cgi-bin/getinfo").AppendParameter("FILE", "1").Build("&"));
                using (var response = await HttpRequests.GetAsync2(url, user, password))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    var device = new IProDiscoveredDevice(await response.Content.ReadAsStringAsync(), address, "0.0.0.0");
                    // A success page without a serial line is treated as no camera.
                    return device.SerialNumber.IsNullOrEmpty() ? null : device;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // nothing answers there
                return null;
            }
        }

        public override void Start()
        {
            // A second Start during discovery is ignored, so the task list is not cleared while
            // workers still run.
            if (IsDiscovering)
            {
                return;
            }
            IsDiscovering = true;
            tasks.Clear();
            foreach (var address in interfaceAddresses)
            {
                tasks.Add(Task.Run(() => DiscoverProcess(address)));
            }
        }

        public override void Stop()
        {
            // each receive loop ends within one receive timeout
            IsDiscovering = false;
            Task.WaitAll(tasks.ToArray());
        }

        private void DiscoverProcess(IPAddress interfaceAddress)
        {
            try
            {
                // Binding to the interface address with port 0 sends the broadcast from that
                // interface on a system-chosen port, and the answers come back to that port.
                using (var client = new UdpClient(new IPEndPoint(interfaceAddress, 0)))
                {
                    client.EnableBroadcast = true;
                    // The short receive timeout lets the loop re-check IsDiscovering at least
                    // every 100 ms; a timeout surfaces as a SocketException and the loop retries.
                    client.Client.ReceiveTimeout = 100;
                    var query = Encoding.ASCII.GetBytes(DISCOVERY_QUERY);
                    client.Send(query, query.Length, new IPEndPoint(IPAddress.Broadcast, DISCOVERY_PORT));
                    while (IsDiscovering)
                    {
                        IPEndPoint remote = null;
                        byte[] answer;
                        try
                        {
                            answer = client.Receive(ref remote);
                        }
                        catch (SocketException)
                        {
                            continue;
                        }
                        // A UDP answer is parsed with no known address, so the device takes its
                        // address from the ip line; Destination records the interface it was heard
                        // on.
                        var device = new IProDiscoveredDevice(Encoding.UTF8.GetString(answer), null, interfaceAddress.ToString());
                        if (!device.SerialNumber.IsNullOrEmpty())
                        {
                            DiscoverUpdate?.Invoke(this, device);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, such as binding or sending, ends discovery on this interface
                // only; the other tasks keep running.
                LOGGER.Error(e, "interface {0}: discovery failed", interfaceAddress);
            }
        }
    }
}
