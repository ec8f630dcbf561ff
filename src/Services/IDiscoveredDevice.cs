/*
 * Read-only view of a device found on the network. It exposes valid, link-local and invalid
 * addresses, the serial number, DNS name, brand, names and a destination, plus a method that
 * returns a model name.
 */
namespace JalveRen.Services
{
    public interface IDiscoveredDevice
    {
        string IPAddress
        {
            get;
        }

        string LinklocalAddress
        {
            get;
        }

        string SerialNumber
        {
            get;
        }

        string InvalidIPAddress
        {
            get;
        }

        string DnsName
        {
            get;
        }

        string Brand
        {
            get;
        }

        string RawModelName
        {
            get;
        }

        string Name
        {
            get;
        }

        string Destination
        {
            get;
        }

        string GetModelName();
    }
}
