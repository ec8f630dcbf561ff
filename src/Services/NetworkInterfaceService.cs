/*
 * Enumerates the machine's active network adapters into NetworkInterfaceInfo records, then answers
 * which interface, if any, a device or address belongs to. DiscoverInterface rebuilds both
 * InterfaceList and an index-keyed dictionary, so it must run before lookups or address lists
 * return anything. When SelectedInterface is set, address listing and device membership narrow to
 * that one interface; otherwise every discovered interface counts. Subnet and link-local tests are
 * delegated to IPCalc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

using JalveRen.Models;
using JalveRen.Utils;

namespace JalveRen.Services
{
    public class NetworkInterfaceInfo
    {
        public string Name { get;set; }
        public IPAddress IPAddress { get; set; }
        public IPAddress SubnetMask { get; set; }
        public PhysicalAddress MACAddress { get; set; }
        public bool IsLinkLocal { get; set; }
        public uint Index { get; }

        public NetworkInterfaceInfo(string name, IPAddress iPAddress, IPAddress subnetMask, PhysicalAddress macAddress, uint index)
        {
            Name = name;
            IPAddress = iPAddress;
            SubnetMask = subnetMask;
            MACAddress = macAddress;
            // Computed once here from the constructor's address; assigning IPAddress later does
            // not update it.
            IsLinkLocal = IPCalc.IsLinkLocalAddress(IPAddress);
            Index = index;
        }

        public bool IsBelongNetwork(Device device)
        {
            if (device.Dest != null)
            {
                if (IPAddress.ToString() == device.Dest || device.Dest == "0.0.0.0")
                    return true;
            }
            return false;
        }
        public bool IsBelongNetwork(string address)
        {
            // Text that does not parse as an address yields false rather than throwing.
            if (IPAddress.TryParse(address, out IPAddress ipAddr))
            {
                return IPCalc.IsInSameSubnet(ipAddr, IPAddress, SubnetMask);
            }
            return false;
        }
    }

    public class NetworkInterfaceService
    {
        public List<NetworkInterfaceInfo> InterfaceList { get; set; }
        /// <summary>
        /// Keyed by the adapter's IPv4 interface index; serves the index lookups below and keeps at
        /// most one entry per index during discovery.
        /// </summary>
        private Dictionary<uint, NetworkInterfaceInfo> IndexToInterface { get; set; }
        public List<IPAddress> InterfaceAddressList
        {
            get
            {
                // A selection narrows the result to a single address; otherwise a new list of
                // every discovered interface address is built on each read, in discovery order,
                // and it is empty before DiscoverInterface runs.
                if (SelectedInterface != null)
                    return new List<IPAddress> { SelectedInterface.IPAddress };
                else
                {
                    var list = new List<IPAddress>();
                    foreach (NetworkInterfaceInfo info in InterfaceList)
                    {
                        list.Add(info.IPAddress);
                    }
                    return list;
                }
            }
        }
        public NetworkInterfaceInfo SelectedInterface { get; set; }

        public NetworkInterfaceService()
        {
            InterfaceList = new List<NetworkInterfaceInfo>();
            IndexToInterface = new Dictionary<uint, NetworkInterfaceInfo>();
        }

        public bool DiscoverInterface()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            // Both collections are cleared first so repeated calls replace, rather than append to,
            // earlier results; SelectedInterface is left as it was.
            InterfaceList.Clear();
            IndexToInterface.Clear();

            foreach (NetworkInterface adapter in adapters)
            {
                // Only adapters that are up and are neither loopback nor tunnel adapters are
                // considered.
                if (adapter.OperationalStatus == OperationalStatus.Up &&
                    adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                {
                    IPAddress zeroMask = new IPAddress(0);
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // Addresses whose IPv4 mask is all zero are skipped, so each kept entry
                        // carries a non-zero mask for the subnet test.
                        if (!ip.IPv4Mask.Equals(zeroMask))
                        {
                            // Every address of one adapter shares this index, so with the
                            // ContainsKey check below only the first qualifying address of each
                            // adapter is kept.
                            uint index = (uint)adapter.GetIPProperties().GetIPv4Properties().Index;
                            var newIface = new NetworkInterfaceInfo(adapter.Description, ip.Address, ip.IPv4Mask, adapter.GetPhysicalAddress(),
                                index);
                            if (!IndexToInterface.ContainsKey(index))
                            {
                                InterfaceList.Add(newIface);
                                IndexToInterface.Add(index, newIface);
                            }

                        }
                    }
                }
            }
            // True when at least one interface was recorded.
            return InterfaceList.Count() != 0;
        }

        public bool IsBelongNetwork(Device device)
        {
            if (SelectedInterface == null)
            {
                // With no selection, a link-local device is accepted only if some discovered
                // interface is itself link-local; every other device is accepted.
                if (IPCalc.IsLinkLocalAddress(device.IPAddress)) return HasLinkLocalInterface();
                return true;
            }
            else
            {
                return SelectedInterface.IsBelongNetwork(device);
            }
        }

        public bool HasLinkLocalInterface()
        {
            foreach (NetworkInterfaceInfo info in InterfaceList)
            {
                if (info.IsLinkLocal) return true;
            }
            return false;
        }
        public NetworkInterfaceInfo GetInterfaceInfoWithIndex(uint index)
        {
            // Returns null for an index not recorded by the last DiscoverInterface.
            if (IndexToInterface.TryGetValue(index, out NetworkInterfaceInfo info)) return info;
            return null;
        }
        public string GetInterfaceAddressWithIndex(uint index)
        {
            // Returns an empty string, not null, for an unknown index.
            if (IndexToInterface.TryGetValue(index, out NetworkInterfaceInfo info)) return info.IPAddress.ToString();
            return "";
        }
    }

}
