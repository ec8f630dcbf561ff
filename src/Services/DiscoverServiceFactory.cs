/*
 * Declares the discovery contract that each vendor implements and a factory that builds a new
 * service per call. Subclasses report progress and found devices through the two public delegate
 * fields. DeviceServiceBase attaches its handlers to these fields before calling Discover.
 */
using JalveRen.Constants;

namespace JalveRen.Services
{
    public abstract class DiscoverServiceBase
    {
        public delegate void ProgressEventHandler(object sender, int progress);
        public delegate void DiscoveryEventHandler(object sender, IDiscoveredDevice discovered);

        /// <summary>
        /// These are plain delegate fields rather than events, so handlers are attached with += and
        /// any holder of the service can also invoke or replace them.
        /// </summary>
        public DiscoverServiceBase.ProgressEventHandler ProgressUpdate;  // delegate
        public DiscoverServiceBase.DiscoveryEventHandler DiscoverUpdate;  // delegate

        public abstract System.Threading.Tasks.Task Discover(int timeout = 1000);
        public abstract System.Threading.Tasks.Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000);
        public abstract void Start();
        public abstract void Stop();

        public virtual void Restart()
        {
            Stop();
            Start();
        }

        protected static NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();
    }
}

namespace JalveRen.Services
{
    class DiscoverServiceFactory
    {
        /// <summary>
        /// netIfService is optional, and vendors that take it receive null when it is absent. An
        /// unlisted vendor yields null.
        /// </summary>
        public static DiscoverServiceBase Factory(DeviceVendor vendor, NetworkInterfaceService netIfService = null)
        {
            DiscoverServiceBase service = null;
            switch (vendor)
            {
                case DeviceVendor.AXIS:
                    service = new AxisDiscoverService();
                    break;
                case DeviceVendor.VIVOTEK:
                    // This vendor takes only the interface address list, not the service itself.
                    service = new VivotekDiscoverService(netIfService == null ? null : netIfService.InterfaceAddressList);
                    break;
                case DeviceVendor.CANON:
                    service = new CanonDiscoverService(netIfService);
                    break;
                case DeviceVendor.IPRO:
                    service = new IProDiscoverService(netIfService);
                    break;
                default:
                    break;
            }
            return service;
        }
    }
}
