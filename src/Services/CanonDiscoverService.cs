/*
 * Finds Canon cameras on the local network by browsing mDNS for HTTP services and turning each
 * announcement whose host name holds "canon-" into a device record raised through DiscoverUpdate.
 * Start subscribes the handler and begins browsing, and Stop ends browsing and unsubscribes; the
 * shared DiscoveringFlag keeps either from acting twice. Discover runs Start, then a timed wait
 * that reports progress through ProgressUpdate, then Stop. DiscoverAddress wraps Discover to
 * collect the results and pick one by address.
 */
using Newtonsoft.Json;
using JalveRen.Constants;
using JalveRen.Utils;
using System.Threading.Tasks;
using System.Net;
using Tmds.MDns;
using System.Net.NetworkInformation;
using System.Threading;
using System.Net.Http;
using System.Linq;
using System;
using NLog;
using System.Collections.Concurrent;

namespace JalveRen.Services
{
    /// <summary>
    /// Holds one announced camera: IPAddress is its same-subnet IPv4 address, LinklocalAddress its
    /// link-local one, and Destination the local interface address that the announcement arrived
    /// on.
    /// </summary>
    class CanonDiscoveredDevice : IDiscoveredDevice
    {
        public CanonDiscoveredDevice(string dnsName,string address,string localAddress,string destAddress)
        {
            DnsName = dnsName;
            IPAddress = address;
            LinklocalAddress = localAddress;
            Destination = destAddress;
        }
        public string IPAddress { get; }
        public string LinklocalAddress { get; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Reads "yes" when no same-subnet address was found, even if a link-local one was.
        /// </summary>
        public string InvalidIPAddress
        {
            get
            {
                return !string.IsNullOrEmpty(IPAddress) ? "no" : "yes";
            }
        }
        public string DnsName { get; }
        public string Brand { get => ""; }
        public string RawModelName { get; set; }
        public string Name
        {
            get
            {
                // With no matching TXT records, RawModelName stays null and this yields "Canon "
                // with a trailing space.
                return $"Canon {RawModelName}";
            }
        }
        public string Destination { get; set; }

        public string GetModelName() => Name;
    }
    public class CanonDiscoverService:DiscoverServiceBase
    {
        /// <summary>
        /// Stored as a long so Interlocked can read and swap it; 1 means browsing is active.
        /// </summary>
        protected long DiscoveringFlag;
        protected bool IsDiscovering { get { return Interlocked.Read(ref DiscoveringFlag) == 1; } set { Interlocked.Exchange(ref DiscoveringFlag, value ? 1 : 0); } }

        static readonly string ServiceName = "_http._tcp";
        ServiceBrowser Browser = new ServiceBrowser();
        public CanonDiscoverService(NetworkInterfaceService netIfService):base()
        {

        }
        public override async Task Discover(int timeout = 1000)
        {
            Start();
            await TimeoutProcess(timeout);
            Stop();
        }
        /// <summary>
        /// Browses for the given time; user and password are not used.
        /// Returns the first device whose routable or link-local address equals address, else null.
        /// </summary>
        public override async Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000)
        {
            // The caller's handler is set aside so devices found here go only into the local
            // queue, and it is put back once Discover returns.
            var discoverUpdateTemp = DiscoverUpdate;
            var tempList= new ConcurrentQueue<IDiscoveredDevice>();
            DiscoverUpdate = ((s, d) => { tempList.Enqueue(d);  });
            await Discover(timeout);
            DiscoverUpdate = discoverUpdateTemp;
            // Queue order is arrival order, so the first matching announcement wins; a device
            // announced twice is queued twice.
            foreach (var d in tempList)
            {
                if(d.IPAddress==address || d.LinklocalAddress == address)
                {
                    return d;
                }
            }
            return null;
        }
        public override void Start()
        {
            // Without this check a second Start would subscribe OnServiceAdded again and report
            // each device twice.
            if (!IsDiscovering)
            {
                IsDiscovering = true;
                Browser.ServiceAdded += OnServiceAdded;
                Browser.StartBrowse(ServiceName,true);
            }
        }

        public override void Stop()
        {
            if (IsDiscovering)
            {
                IsDiscovering = false;
                Browser.StopBrowse();
                Browser.ServiceAdded -= OnServiceAdded;
            }
        }
        private void OnServiceAdded(object sender, ServiceAnnouncementEventArgs e)
        {
            ServiceAnnouncement announcement = e.Announcement;
            if (announcement.Hostname.Contains("canon-"))
            {
                IPAddress master_ip_address = null;
                IPAddress master_mask = null;
                IPAddress emptyIpAddress = new IPAddress(0);
                // Uses the first address on the receiving interface with a non-zero IPv4 mask
                // (IPv6 entries have none) as the reference for the subnet test.
                foreach (UnicastIPAddressInformation addrInfo in announcement.NetworkInterface.GetIPProperties().UnicastAddresses)
                {
                    if(!addrInfo.IPv4Mask.Equals(emptyIpAddress))
                    {
                        master_ip_address = addrInfo.Address;
                        master_mask = addrInfo.IPv4Mask;
                        break;
                    }
                }
                // An interface without an IPv4 address (IPv6 only) gives no reference or destination.
                if (master_ip_address == null)
                {
                    return;
                }
                string ipAddress = null;
                string linklocalAddress = null;
                // Only dotted IPv4 addresses are considered; if several of one kind qualify, the
                // last one wins.
                foreach (var address in announcement.Addresses)
                {
                    var address_s = address.ToString();
                    if(address_s.Contains("."))
                    {
                        if (IPCalc.IsLinkLocalAddress(address_s))
                        {
                            linklocalAddress = address_s;
                        }
                        else if (IPCalc.IsInSameSubnet(master_ip_address, address, master_mask))
                        {
                            ipAddress = address_s;
                        }
                    }
                }
                var device = new CanonDiscoveredDevice(announcement.Hostname, ipAddress, linklocalAddress, master_ip_address.ToString());
                // Expects the first TXT entry as "model=..." and the second as "ser=...";
                // "model=VB-H45" splits into ["model","VB-H45"]. A value holding another '='
                // splits into three parts, so both fields stay unset, yet the device is still
                // reported.
                if(announcement.Txt.Count>=2)
                {
                    var modelTxtSplit = announcement.Txt[0].Split(new char[] { '=' });
                    var serialTxtSplit = announcement.Txt[1].Split(new char[] { '=' });
                    if(modelTxtSplit.Count() == 2 && modelTxtSplit[0] == "model"
                        && serialTxtSplit.Count() == 2 && serialTxtSplit[0] == "ser")
                    {
                        device.RawModelName = announcement.Txt[0].Split(new char[] { '=' })[1];
                        device.SerialNumber = announcement.Txt[1].Split(new char[] { '=' })[1];
                    }
                }
                DiscoverUpdate?.Invoke(this, device);
            }
        }
        protected async Task TimeoutProcess(int timeout)
        {
            int current_progress = 0;
            // One step a second, the last one shorter: 2500 gives 40, 80, 100.
            var count = (timeout + 999) / 1000;
            // Rounds up: 2500 gives count 3 and delays of 1000, 1000 and 500 ms, while 0 gives no
            // steps and no progress report.
            for(int i = 0; i != count; i += 1)
            {
                await Task.Delay(Math.Min(1000, timeout - i * 1000));
                current_progress = (Math.Min(timeout, (i + 1) * 1000) * 100) / timeout;
                ProgressUpdate?.Invoke(this, current_progress);
            }
        }
    }
}
