// Stand-in for the Tmds.MDns package, which no registry serves here: the members that
// CanonDiscoverService calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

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
        public event EventHandler<ServiceAnnouncementEventArgs> ServiceAdded;

        public void StartBrowse(string serviceType, bool useSynchronizationContext = true) => throw new NotImplementedException();

        public void StopBrowse() => throw new NotImplementedException();
    }
}
