/*
 * Finds devices on the local networks by broadcasting a fixed UDP probe from each interface
 * address and passing every reply that yields a serial number to DiscoverUpdate as a
 * VivotekDiscoveredDevice. Start launches one background receive loop per address and Stop ends
 * them; Discover does the same but ends them itself after a timeout, reporting progress as it
 * goes. All loops share the Interlocked-guarded DiscoveringFlag, the only signal telling them to
 * stop, and TaskQueue holds their tasks so the stopping side can wait for them. DiscoverAddress
 * runs a full Discover and picks one device out of the replies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    class VivotekDiscoverService : DiscoverServiceBase
    {
        protected static readonly int SendPort = 10000;
        protected static readonly int ReceivePort = 5678;
        protected static readonly byte[] SendData = { 0x01, 0xA5, 0xAC, 0x6B, 0x6C };

        protected readonly List<IPAddress> InterfaceAddresses;
        /// <summary>
        /// 1 while loops should keep running, 0 otherwise; read and written through Interlocked
        /// because the loops poll it from thread-pool threads.
        /// </summary>
        protected long DiscoveringFlag;
        protected bool IsDiscovering
        {
            get { return Interlocked.Read(ref DiscoveringFlag) == 1; }
            set { Interlocked.Exchange(ref DiscoveringFlag, value ? 1 : 0); }
        }

        /// <summary>
        /// Tasks of the current run; cleared at the start of each run and awaited when stopping.
        /// </summary>
        protected Queue<Task> TaskQueue = new Queue<Task>();

        // constructor
        public VivotekDiscoverService(List<IPAddress> interfaceAddresses)
        {
            // A null list falls back to this machine's own interfaces; since none is selected
            // there, that means every discovered interface address, possibly none.
            if (interfaceAddresses != null) InterfaceAddresses = interfaceAddresses        ;
            else
            {
                NetworkInterfaceService iface = new NetworkInterfaceService();
                iface.DiscoverInterface();
                InterfaceAddresses = iface.InterfaceAddressList;
            }
        }

        // interface
        public async override Task Discover(int timeout = 1000)
        {
            // Nothing happens if a run is already active or there are no addresses; otherwise the
            // method returns only after the timeout has elapsed and all loops have been awaited.
            if (IsDiscovering) return;                  // do nothing when discovering
            TaskQueue.Clear();
            if (InterfaceAddresses == null || InterfaceAddresses.Count == 0) return;    // do nothing when no interface
            // The flag is set before the loops start so each loop's while condition sees true on
            // entry.
            IsDiscovering = true;
            foreach (var i in InterfaceAddresses)
            {
                var task = Task.Run(() => DiscoverProcess(i));
                TaskQueue.Enqueue(task);
            }
            await TimeoutProcess(timeout);
        }

        // 単一端末のみ探索
        public async override Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000)
        {
            // The caller's handler is set aside and replaced by one that only collects devices,
            // then restored after the run, so the caller's handler sees none of these replies.
            DiscoveryEventHandler discoverUpdateTemp = DiscoverUpdate;
            ConcurrentQueue<IDiscoveredDevice> tempList = new ConcurrentQueue<IDiscoveredDevice>();
            DiscoverUpdate = (s, d) =>
            {
                tempList.Enqueue(d);
            };
            await Discover(timeout);
            DiscoverUpdate = discoverUpdateTemp;
            foreach (IDiscoveredDevice d in tempList)
            {
                // A device matches on either its regular or its link-local address; the first
                // match in arrival order is returned, and null if nothing replied from that
                // address.
                if (d.IPAddress == address || d.LinklocalAddress == address)
                {
                    return d;
                }
            }
            return null;
        }

        public override void Start()
        {
            if (IsDiscovering) return;                  // do nothing when discovering
            // Same guards as Discover, but this returns at once and leaves the loops running until
            // Stop.
            TaskQueue.Clear();
            if (InterfaceAddresses == null || InterfaceAddresses.Count == 0) return;    // do nothing when no interface
            IsDiscovering = true;
            foreach (var i in InterfaceAddresses)
            {
                var task = Task.Run(() => DiscoverProcess(i));
                TaskQueue.Enqueue(task);
            }
        }

        public override void Stop()
        {
            // Clearing the flag ends each receive loop within about one receive timeout; waiting
            // for them (a loop that failed counts as ended) frees the port for a Start right after.
            IsDiscovering = false;
            Task.WhenAll(TaskQueue).ContinueWith(t => { }).Wait();
        }

        public override void Restart()
        {
            // nothing to do
        }

        protected void DiscoverProcess(IPAddress interfaceAddress)
        {
            // Binding to the interface address on ReceivePort ties each loop's socket, its probe
            // and its replies to one interface.
            var localEP = new IPEndPoint(interfaceAddress, ReceivePort);
            using (var u = new UdpClient(localEP))
            {
                // The short receive timeout makes Receive throw about every 100 ms when nothing
                // arrives, returning control to the loop so a cleared flag is noticed.
                u.Client.ReceiveTimeout = 100;
                byte[] rcvBytes = null;
                IPEndPoint remoteEP = null;
                u.Send(SendData, SendData.Length, IPAddress.Broadcast.ToString(), SendPort);
                var sw = new Stopwatch();
                sw.Start();
                while (IsDiscovering)
                {
                    try
                    {

                        // The probe is re-broadcast every 10 seconds for as long as the loop runs,
                        // so long Start sessions keep finding devices.
                        if (sw.ElapsedMilliseconds >= 10000)
                        {
                            u.Send(SendData, SendData.Length, IPAddress.Broadcast.ToString(), SendPort);
                            sw.Restart();
                        }
                        rcvBytes = u.Receive(ref remoteEP);
                    }
                    catch (SocketException) 
                    {
                        // Receive timeouts and other socket errors just restart the loop, which
                        // rechecks the flag.
                        continue;
                    }
                    catch (Exception e)                             // when close socket cause
                    {
                        // Any other exception is logged and ends this loop only; loops on other
                        // interfaces keep running.
                        LOGGER.Error(e, "interface {0} catch unknown exception!", interfaceAddress);
                        break;
                    }
                    // The sender's address becomes the device address, and this loop's interface
                    // address is recorded as its destination.
                    VivotekDiscoveredDevice d = new VivotekDiscoveredDevice(rcvBytes, remoteEP.Address.ToString(), interfaceAddress.ToString());
                    // Replies whose serial could not be read, or was rejected, are dropped.
                    if (!string.IsNullOrEmpty(d.SerialNumber))
                    {
                        DiscoverUpdate?.Invoke(this, d);
                    }
                }
                u.Close();
            }
        }

        protected async Task TimeoutProcess(int timeout)
        {
            int progress = 0;
            // One step a second, the last one shorter: 2500 gives 40, 80, 100.
            int count = (timeout + 999) / 1000;
            for (int i = 0; i != count; ++i)
            {
                await Task.Delay(Math.Min(1000, timeout - i * 1000));
                // Progress in percent: with timeout 3000, after the 2nd second (2000 * 100) / 3000
                // = 66.
                progress = (Math.Min(timeout, (i + 1) * 1000) * 100) / timeout;
                // On the last step the flag is cleared and all loops are awaited before 100 is
                // reported, so a progress of 100 means the run has fully ended.
                if (progress >= 100)
                {
                    IsDiscovering = false;
                    await Task.WhenAll(TaskQueue);
                }
                ProgressUpdate?.Invoke(this, progress);
            }
        }
    }
}
