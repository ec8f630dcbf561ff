/*
 * Runs a shipment pipeline for devices found on the network. Start builds a vendor-specific
 * discovery service, subscribes DiscoverUpdateCallback, resets the count and the known-device map,
 * and launches a loop that restarts discovery every 30 seconds. Each announcement is filtered and
 * deduplicated by serial in DiscoveredDevices. Each new device gets a queued task that waits for
 * boot, checks the device with retries, then initializes it with one retry and flashes its LED on
 * success. Callbacks report each stage, and Stop must follow Start to end the loop, stop discovery
 * and await every queued task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using System.ComponentModel;

using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils;
using JalveRen.Utils.Worklog;

namespace JalveRen.Services
{
    /// <summary>
    /// Asynchronous Shipment Service class
    /// </summary>
    public class AsyncShipmentService : INotifyPropertyChanged
    {
        // Logger
        protected static NLog.Logger LOGGER
            = NLog.LogManager.GetCurrentClassLogger();
        // Delegate
        public delegate void DiscoveredCallback(Device device);
        public delegate void CheckFinishCallback(Device device, CheckDeviceInfoResult result);
        public delegate void InitializingProgressCallback(Device device, InitializeDeviceProgress prog);
        public delegate void InitializingFinishCallback(Device device, InitializeDeviceResult result);
        /// <summary>
        /// Raised only for CompletedNumberProperty, from IncrementCompletedNumber and Start.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // Discovery Service
        private DiscoverServiceBase DeviceDiscover;
        // NetworkInterfaceService
        public NetworkInterfaceService NetIfService { get; set; }
        // Onvif Device Discovered Device List
        protected ConcurrentDictionary<string, JalveRen.Models.Device> DiscoveredDevices
            = new ConcurrentDictionary<string, JalveRen.Models.Device>();
        // Device Process Task
        protected ConcurrentQueue<Task> DeviceTaskQueue;
        // DevicePropcessing Flag
        private long bootWaitFlag;
        /// <summary>
        /// Device tasks on thread-pool threads read and write this, hence Interlocked. A value of 0
        /// means the first boot wait has not been triggered yet; 1 means every later device waits
        /// BootWait.
        /// </summary>
        private long BootWaitFlag
        {
            get { return Interlocked.Read(ref bootWaitFlag); }
            set { Interlocked.Exchange(ref bootWaitFlag, value); }
        }
        /// <summary>
        /// Restarted by Start and stopped by Stop, by a failed Start, or by the first WaitForBoot
        /// call that sees more than BootWaitStartTime elapsed.
        /// </summary>
        private Stopwatch BootWaitStartCounter = new Stopwatch();
        /// <summary>
        /// Milliseconds. A device reaching WaitForBoot within 2 s of Start skips the wait; the
        /// first one after that triggers the 10 s BootWait for itself and all later devices.
        /// </summary>
        private static readonly long BootWaitStartTime = 2 * 1000;
        private static readonly int BootWait = 10 * 1000;
        /// <summary>
        /// With 10 attempts and 5 s between them, a device that keeps timing out spends 9 waits,
        /// about 45 s, before CheckDeviceProcess gives up.
        /// </summary>
        private static readonly int DeviceCheckRetryMax = 10;
        private static readonly int DeviceCheckRetryWait = 5 * 1000;
        /// <summary>
        /// InitializeDeviceProcess retries initialization once, after this 20 s wait.
        /// </summary>
        private static readonly int DeviceInitRetryWait = 20 * 1000;
        //serial registration dialog OK button is pressed at supplier
        public bool IsRegisteringSerialInShipping { get; set; } = true;
        // Discover State
        private bool DeviceDiscoverRestartFlag;
        /// <summary>
        /// Task of the DeviceDiscoverRestart loop. Stop clears DeviceDiscoverRestartFlag and awaits
        /// this task before stopping discovery, so Restart cannot run after Stop.
        /// </summary>
        private Task DeviceDiscoverRestartTask;
        //Devica Manager id
        protected JalveRen.Constants.DeviceVendor Vendor { get; set; }
        // LED Control Sequence
        private static readonly List<CameraLEDColors> ShippingCompleteLEDs
            = new List<CameraLEDColors> { CameraLEDColors.AMBER, CameraLEDColors.NONE };

        /// <summary>
        /// These two values and ShippingCompleteLEDs are passed unchanged to service.FlashingLED in
        /// CompleteLEDFlashing.
        /// </summary>
        private static readonly uint ShippingCompleteLEDInterval = 500;
        private static readonly uint ShippingCompleteLEDDuration = 300;


        /// <summary>
        /// Constructor - create new object
        /// </summary>
        public AsyncShipmentService(JalveRen.Constants.DeviceVendor vendor = JalveRen.Constants.DeviceVendor.AXIS)
        {
            // Vendor selects the device and discovery implementations through the factories used
            // in DeviceDiscoveredProcess, DiscoverUpdateCallback and Start.
            Vendor = vendor;
        }

        /// <summary>
        /// A public field so Interlocked can take it by ref. Start resets it directly to 0.
        /// </summary>
        public long CompletedNumber;

        // Do not delete

        public virtual long CompletedNumberProperty
        {
            // Setting through this property raises no PropertyChanged; only
            // IncrementCompletedNumber and Start raise it.
            get { return Interlocked.Read(ref CompletedNumber); }
            set { Interlocked.Exchange(ref CompletedNumber, value); }
        }

        /// <summary>
        /// Increment the number of completed events
        /// </summary>
        public virtual void IncrementCompletedNumber()
        {
            // The count is incremented before the event, so handlers reading
            // CompletedNumberProperty see the new value. The event fires on the calling thread,
            // which is a device task's thread-pool thread.
            Interlocked.Increment(ref CompletedNumber);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletedNumberProperty)));
        }


        /// <summary>
        /// Callback when device is discovered
        /// </summary>
        public DiscoveredCallback _DiscoveredCallback { get; set; }

        /// <summary>
        /// Callback when device test finished
        /// </summary>
        public CheckFinishCallback _CheckFinishCallback { get; set; }

        /// <summary>
        /// Callback when software is update in progress
        /// </summary>
        public InitializingProgressCallback _InitializingProgressCallback { get; set; }

        /// <summary>
        /// Callback when finishing softeware update process
        /// </summary>
        public InitializingFinishCallback _InitializingFinishCallback { get; set; }

        /// <summary>
        /// When true, CheckDeviceProcess grants ServerInfo.Permission to a device whose DeviceInfo
        /// permission is granted but whose server permission is not.
        /// </summary>
        public bool IsAllowOnlyDeviceInfoPermissionAccess { get; set; }
        /// <summary>
        /// device descovered process
        /// </summary>
        /// <param name="discovered"></param>
        /// <returns></returns>
        protected virtual async Task<JalveRen.Models.Device> DeviceDiscoveredProcess(IDiscoveredDevice discovered)
        {
            // Get device info
            var device = await DeviceServiceFactory.Factory(Vendor).CreateDeviceFromIDiscoveredDevice(discovered);

            // A null from the factory falls through to the final return, so the caller gets null
            // and queues nothing.
            if (device != null)
            {
                // AXIS speaker models are dropped before they are recorded, so each of their
                // announcements ends here.
                if (Vendor == DeviceVendor.AXIS && AxisSpeaker.IsSpeakerModel(device)) // Speaker not allow connect
                    return null;

                Device knownDevice;

                // A serial already known is never queued again. Only the stored device's IP may
                // change, and null is returned.
                if (DiscoveredDevices.TryGetValue(device.Serial, out knownDevice))
                {

                    var ipChange = false;
                    if (NetIfService is null || NetIfService.IsBelongNetwork(device))
                    {

                        // The stored device needs both an IP and DeviceInfo for its address to be
                        // updated.
                        if (!string.IsNullOrEmpty(knownDevice.IPAddress) && knownDevice.DeviceInfo != null)
                        {

                            // Update the IP address unless it would change to a link-local one
                            if (IPCalc.IsLinkLocalAddress(knownDevice.IPAddress) || !IPCalc.IsLinkLocalAddress(device.IPAddress))
                            {
                                ipChange = true;
                                knownDevice.DeviceInfo.IP = device.IPAddress;
                            }
                        }
                    }
                    // IP address update
                    if (ipChange)
                    {
                        // Written only when both the network check and the link-local rule passed,
                        // which keeps IPAddress in step with DeviceInfo.IP.
                        knownDevice.IPAddress = device.IPAddress;
                    }
                    return null; // Do not display duplicate devices
                }
                else
                {
                    // Devices outside the service's network are not recorded, so a later
                    // announcement that passes this check is treated as new.
                    if (NetIfService is null || NetIfService.IsBelongNetwork(device))
                    {
                        // Add DiscoveredDevices; an announcement that arrived together with the
                        // first one of this device is a repeat announcement.
                        if (!DiscoveredDevices.TryAdd(device.Serial, device))
                            return null;

                        // The discovered callback always receives these initial settings.
                        // CheckDeviceProcess later reads DeviceInfo.Permission and
                        // ServerInfo.Permission from them.
                        device.DeviceInfo = Device.DeviceSetting.CreateForbidden();
                        device.ServerInfo = Device.ServerSetting.CreateNotFound();

                        _DiscoveredCallback?.Invoke(device);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            // Non-null only for a newly recorded device on the network, which the caller then
            // queues.
            return device;
        }

        protected async Task WaitForBoot()
        {
            // Timing example: a device arriving 1.5 s after Start proceeds at once; one arriving
            // at 3 s sets the flag, stops the counter and waits 10 s; every later device also
            // waits 10 s.
            if (BootWaitFlag == 0 && BootWaitStartCounter.ElapsedMilliseconds > BootWaitStartTime)
            {
                BootWaitFlag = 1;
                BootWaitStartCounter.Stop();
                await Task.Delay(BootWait);
            }
            else if (BootWaitFlag == 1)
            {
                await Task.Delay(BootWait);
            }
        }

        /// <summary>
        /// Returns true for OK, OKButGetTokenFailed and RootPasswordNotChanged.
        /// _CheckFinishCallback fires once with the last result, whether it passed or failed.
        /// </summary>
        protected async Task<bool> CheckDeviceProcess(Device device, DeviceServiceBase service)
        {
            // Check the device
            CheckDeviceInfoResult checkResult = CheckDeviceInfoResult.OK;
            for (int count = 0; count < DeviceCheckRetryMax; count++)
            {
                checkResult = await service.CheckDeviceInfo(device);
                // Timeouts and unknown exceptions are retried after 5 s. On the tenth attempt,
                // permission is cleared and the loop ends with that result, so the method returns
                // false.
                if (checkResult == CheckDeviceInfoResult.Timeout
                    || checkResult == CheckDeviceInfoResult.CatchUnknownException)
                {
                    if (count == DeviceCheckRetryMax - 1)
                    {
                        device.DeviceInfo.Permission = false;
                        break;
                    }
                    else
                    {
                        await Task.Delay(DeviceCheckRetryWait);
                        continue;
                    }
                }
                else
                {
                    // Any other result with APIErrorPossibility set is checked again after 5 s.
                    // The flag is cleared first, so the next such result ends the loop unless the
                    // flag is set again.
                    if (device.APIErrorPossibility)
                    {
                        device.APIErrorPossibility = false;
                        await Task.Delay(DeviceCheckRetryWait);
                        continue;
                    }
                    else
                    {
                        if (IsAllowOnlyDeviceInfoPermissionAccess && device.DeviceInfo.Permission && !device.ServerInfo.Permission)
                        {
                            device.ServerInfo.Permission = true;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }


            // Fires before the pass/fail decision, so failures are reported too.
            _CheckFinishCallback?.Invoke(device, checkResult);

            if (checkResult != CheckDeviceInfoResult.OK
                    && checkResult != CheckDeviceInfoResult.OKButGetTokenFailed
                    && checkResult != CheckDeviceInfoResult.RootPasswordNotChanged)
            {
                return false;
            }
            else
            {
                return true;
            }

        }

        private async Task InitializeDeviceProcess(Device device, DeviceServiceBase service)
        {
            // Initialize Device
            var initResult
                = await service.InitializeDevice(device, true, IsRegisteringSerialInShipping, (d, r) => _InitializingProgressCallback?.Invoke(d, r));
            // A retry happens for any result besides OK, UnknownModelID and Unauthorized, or when
            // APIErrorPossibility is set even after an accepted result. Status and flag are reset
            // first, and the second result is final.
            if ((initResult != InitializeDeviceResult.OK
                && initResult != InitializeDeviceResult.UnknownModelID
                && initResult != InitializeDeviceResult.Unauthorized)
                || device.APIErrorPossibility)
            {
                device.DeviceStatus = Device.DeviceStatusCode.OK;
                device.APIErrorPossibility = false;

                // Callers see RetryWait before the 20 s pause.
                _InitializingProgressCallback?.Invoke(device, InitializeDeviceProgress.RetryWait);
                await Task.Delay(DeviceInitRetryWait);
                initResult = await service.InitializeDevice(device, true, IsRegisteringSerialInShipping, (d, r) => _InitializingProgressCallback?.Invoke(d, r));
            }

            // Event
            _InitializingFinishCallback?.Invoke(device, initResult);

            // Only a successful initialization is counted, logged and signalled on the LED.
            if (initResult == InitializeDeviceResult.OK)
            {
                // UnknownModelID and Unauthorized skip the retry but are not counted as completed.
                IncrementCompletedNumber();

                // Generate operation log
                WorklogManager.GetInstance().Logging(device, WorklogManager.FormatSelect.Kitting);

                // The LED flash is awaited, so the queued task, and Stop waiting on it, end only
                // after the flash.
                await CompleteLEDFlashing(device, service);
            }
        }

        /// <summary>
        /// Device discovery callback
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="discovered"></param>
        protected virtual void DiscoverUpdateCallback(object sender, IDiscoveredDevice discovered)
        {
            // Runs off the discovery event's thread. Faults in deduplication are logged by the
            // continuation. Faults in the enqueued device task surface from Stop's Task.WhenAll.
            Task.Run(async () =>
            {
                var device = await DeviceDiscoveredProcess(discovered);

                if (device != null)
                {
                    DeviceTaskQueue.Enqueue(Task.Run(async () =>
                    {
                        await WaitForBoot();

                        var service = DeviceServiceFactory.Factory(Vendor);

                        // A failed check ends the task without initialization. The serial stays in
                        // DiscoveredDevices, so its announcements are ignored until
                        // RemoveFromDiscovered.
                        if (!await CheckDeviceProcess(device, service))
                        {
                            return;
                        }

                        await InitializeDeviceProcess(device, service);
                    }));
                }
            }).ContinueWith(t => LOGGER.Error(t.Exception, "DiscoverUpdateCallback : discovered device not processed"), TaskContinuationOptions.OnlyOnFaulted);

        }

        /// <summary>
        /// Start shipment process
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            try
            {
                // Create discovery object
                DeviceDiscover = DiscoverServiceFactory.Factory(Vendor, NetIfService);
                DeviceDiscover.DiscoverUpdate += DiscoverUpdateCallback;

                //Flag set false
                CompletedNumber = 0;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletedNumberProperty)));
                BootWaitFlag = 0;
                DiscoveredDevices.Clear();

                // Each Start gets a fresh queue; Stop sets it to null after awaiting all tasks.
                DeviceTaskQueue = new ConcurrentQueue<Task>();

                // Must be true before the loop starts, or its while condition exits at once.
                DeviceDiscoverRestartFlag = true;
                // DeviceDiscoverRestart calls DeviceDiscover.Start before its first await, so
                // discovery is running when this returns, or the task has already faulted.
                DeviceDiscoverRestartTask = DeviceDiscoverRestart();
                // Rethrows so the catch below runs the same cleanup as any other start failure.
                if (DeviceDiscoverRestartTask.IsFaulted)
                {
                    throw DeviceDiscoverRestartTask.Exception;
                }

                // Boot timing is measured from the moment discovery is running.
                BootWaitStartCounter.Restart();
            }
            catch (Exception)
            {
                BootWaitStartCounter.Stop();
                DeviceDiscoverRestartFlag = false;
                // Null when the factory or the subscription threw; faulted when discovery did not start.
                if (DeviceDiscoverRestartTask != null && !DeviceDiscoverRestartTask.IsFaulted)
                {
                    // With the flag cleared, the loop sees it within about a second and completes,
                    // so this wait ends.
                    DeviceDiscoverRestartTask.Wait();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stop shipment process
        /// </summary>
        public async Task Stop()
        {
            BootWaitStartCounter.Stop();

            // End the discovery thread
            DeviceDiscoverRestartFlag = false;
            // Waits up to about one second for the loop's current Task.Delay to finish.
            if (DeviceDiscoverRestartTask != null)
                await DeviceDiscoverRestartTask;
            DeviceDiscover?.Stop();

            if (DeviceTaskQueue != null)
            {
                // If any device task faulted, WhenAll throws and the queue is left in place.
                await Task.WhenAll(DeviceTaskQueue);
                DeviceTaskQueue = null;
            }
        }

        /// <summary>
        /// Lets the same serial be recorded and processed again on its next announcement.
        /// </summary>
        public void RemoveFromDiscovered(Device device)
        {
            // Remove DiscoveredDevices
            DiscoveredDevices.TryRemove(device.Serial, out Device _);
        }

        private async Task DeviceDiscoverRestart()
        {
            var count = 0;
            //start service
            DeviceDiscover.Start();
            //restart service every 30 sec
            while (DeviceDiscoverRestartFlag)
            {
                // count counts 1 s ticks, so Restart runs after every 30 ticks, about every 30
                // seconds while the flag stays true.
                if (count == 30)
                {
                    count = 0;
                    DeviceDiscover.Restart();
                }
                count++;
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Static, so it can be used without an instance. It awaits the flash sequence from
        /// ShippingCompleteLEDs with the fixed interval and duration.
        /// </summary>
        public static async Task CompleteLEDFlashing(Device device, DeviceServiceBase service)
        {
            await service.FlashingLED(device, AsyncShipmentService.ShippingCompleteLEDs, AsyncShipmentService.ShippingCompleteLEDInterval, AsyncShipmentService.ShippingCompleteLEDDuration);
        }
    }
}
