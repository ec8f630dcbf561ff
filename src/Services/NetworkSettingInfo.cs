/*
 * Groups one network configuration as IPAddress values: address, subnet mask, default gateway and
 * two DNS servers.
 */
using System.Net;

namespace JalveRen.Services
{
    public class NetworkSettingInfo
    {
        public IPAddress IPAddress { get; set; }
        public IPAddress Mask { get; set; }
        public IPAddress Gateway { get; set; }
        public IPAddress PrimaryDNS { get; set; }
        public IPAddress SecondaryDNS { get; set; }
    }
}
