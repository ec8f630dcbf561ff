using JalveRen.Utils;

namespace JalveRen.Services
{
    /// <summary>
    /// An AXIS camera found by SSDP (its UPnP device description) or asked at its address.
    /// The model name is the camera's short product name, e.g. "AXIS M3085-V".
    /// </summary>
    public class AxisDiscoveredDevice : IDiscoveredDevice
    {
        public AxisDiscoveredDevice(string address, string serial, string brand, string modelName, string name, string destination)
        {
            // A link-local camera has only LinklocalAddress, as with the other makers.
            if (IPCalc.IsLinkLocalAddress(address))
            {
                IPAddress = "";
                LinklocalAddress = address;
            }
            else
            {
                IPAddress = address;
                LinklocalAddress = "";
            }
            SerialNumber = serial;
            Brand = brand;
            RawModelName = modelName;
            Name = name;
            Destination = destination;
        }

        public string IPAddress { get; }
        public string LinklocalAddress { get; }
        public string SerialNumber { get; }
        public string InvalidIPAddress { get { return "no"; } }
        public string DnsName { get { return ""; } }
        public string Brand { get; }
        public string RawModelName { get; }
        public string Name { get; }
        public string Destination { get; }

        public string GetModelName()
        {
            return RawModelName;
        }
    }
}
