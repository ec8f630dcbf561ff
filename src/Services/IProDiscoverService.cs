using System;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    public class IProDiscoverService : DiscoverServiceBase
    {
        public IProDiscoverService(NetworkInterfaceService netIfService)
        {
        }

        public override Task Discover(int timeout = 1000) => throw new NotImplementedException();
        public override Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000) => throw new NotImplementedException();
        public override void Start() => throw new NotImplementedException();
        public override void Stop() => throw new NotImplementedException();
    }
}
