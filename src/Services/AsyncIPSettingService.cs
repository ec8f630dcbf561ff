/*
 * Base class for services that push IP settings from a settings file to devices as they are
 * discovered. Each discovery starts a background task that filters the device through
 * DeviceDiscoveredProcess. A device that passes is queued on DeviceTaskQueue for the rest of the
 * work: wait for boot, create a vendor service, run CheckDeviceProcess, call IPSetting, and write
 * a worklog entry when IPSetting succeeds. Subclasses override CheckFormat, Init and IPSetting,
 * and Init sets Remains, the number of settings still to apply. IsFinished reports completion when
 * that count reaches zero.
 */
using NLog;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils.Worklog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    class AsyncIPSettingService : AsyncShipmentService
    {
        public enum IPSettingProgress
        {
            Processing,
            Finish,
            Error
        }

        public delegate void IPSettingProgressCallback(Device device, IPSettingProgress progress);

        /// <summary>
        /// Count of settings not yet applied. Subclass Init methods assign it, and successful
        /// IPSetting calls lower it through DecrementRemains from concurrent device tasks.
        /// </summary>
        protected long Remains;

        public string ConfirmMessage { get; set; }
        public string WarningMessage { get; set; }
        protected long RemainsProperty
        {
            get
            {
                return Interlocked.Read(ref Remains);
            }
            set
            {
                Interlocked.Exchange(ref Remains, value);
            }
        }

        /// <summary>
        /// Only decrements while the count is positive, so a call when it is already 0 leaves it at
        /// 0.
        /// </summary>
        protected virtual void DecrementRemains()
        {
            if (RemainsProperty > 0)
            {
                Interlocked.Decrement(ref Remains);
            }
        }

        /// <summary>
        /// True unless a subclass Init clears it. The serial-list mode clears it because it selects
        /// devices by serial rather than by network.
        /// </summary>
        public bool IsNetIfInfoNeeded { get { return isNetIfInfoNeeded; } }

        public IPSettingProgressCallback _IPSettingProgressCallback { get; set; }

        /// <summary>
        /// Set by subclass CheckFormat on failure. The factory copies it into its own static
        /// ErrorString.
        /// </summary>
        public string ErrorString = "";

        protected bool isNetIfInfoNeeded = true;

        public AsyncIPSettingService(DeviceVendor vendor) : base(vendor)
        {
            ConfirmMessage = "";
            WarningMessage = "";
        }

        /// <summary>
        /// The defaults here return false, so the factory rejects a service that does not override
        /// CheckFormat and Init.
        /// </summary>
        public virtual bool CheckFormat(List<string> fileStrings) { return false; }

        /// <summary>
        /// Default waits 100 ms and reports failure without changing the device.
        /// </summary>
        protected virtual async Task<bool> IPSetting(Device device, DeviceServiceBase service)
        {
            await Task.Delay(100);
            return false;
        }

        public virtual bool IsFinished()
        {
            return Remains <= 0;
        }

        public virtual bool Init(List<string> fileStrings) { return false; }

        /// <summary>
        /// Uses two levels of tasks. The outer task filters the discovery, and the inner task is
        /// placed on DeviceTaskQueue for the slower setting work. The ContinueWith logs faults of
        /// the outer task only.
        /// </summary>
        protected override void DiscoverUpdateCallback(object sender, IDiscoveredDevice discovered)
        {
            // デバイスが見つかったらデバイス設定のタスクを投げる
            Task.Run(async () =>
            {
                Device device = await DeviceDiscoveredProcess(discovered);
                if (device == null)
                {
                    return;
                }

                DeviceTaskQueue.Enqueue(Task.Run(async () =>
                {
                    // ブートをまつ
                    await WaitForBoot();

                    DeviceServiceBase service = DeviceServiceFactory.Factory(Vendor);

                    // Check情報取得
                    if (!await CheckDeviceProcess(device, service)) { return; }

                    // IP設定
                    if (await IPSetting(device, service))
                    {
                        // Logged only when IPSetting returned true.
                        WorklogManager.GetInstance().Logging(device, WorklogManager.FormatSelect.IPSetting);
                    }

                    return;
                }));

                return;
            }).ContinueWith(t => LOGGER.Error(t.Exception, "DiscoverUpdateCallback : discovered device not processed"), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns null when no device is created, when the serial is already registered, when the
        /// device is outside the network filter, or when a concurrent discovery of the same serial
        /// wins TryAdd. Accepted devices get forbidden device info and not-found server info before
        /// _DiscoveredCallback runs.
        /// </summary>
        protected override async Task<Device> DeviceDiscoveredProcess(IDiscoveredDevice discovered)
        {
            Device device = await DeviceServiceFactory.Factory(Vendor).CreateDeviceFromIDiscoveredDevice(discovered);
            if (device != null)
            {
                Device tmp;
                if (DiscoveredDevices.TryGetValue(device.Serial, out tmp))
                {
                    // 登録済みデバイスは見つかったものとして扱わない
                    return null;
                }

                // A null NetIfService means there is no network filter, so every new device is
                // accepted.
                if(NetIfService == null || NetIfService.IsBelongNetwork(device))
                {
                    if (!DiscoveredDevices.TryAdd(device.Serial, device))
                        return null; // 同時に届いた二度目の発見
                    device.DeviceInfo = Device.DeviceSetting.CreateForbidden();
                    device.ServerInfo = Device.ServerSetting.CreateNotFound();
                    _DiscoveredCallback?.Invoke(device);
                }
                else
                {
                    return null;
                }
            }

            return device;
        }
    }
}
