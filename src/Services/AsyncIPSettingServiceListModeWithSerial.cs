/*
 * List mode with serials: each row is a device serial followed by the five addresses to give that
 * device. CheckFormat and Init fill TargetSerials, and Init also builds Settings, a dictionary
 * keyed by serial. Discovery accepts only devices whose serial is listed. IPSetting looks up the
 * row for the device's serial, so discovery order does not affect which device gets which address.
 * Remains starts at the row count and drops on each successful setting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JalveRen.Models;
using JalveRen.Utils.Worklog;
using JalveRen.Constants;

namespace JalveRen.Services
{
    class AsyncIPSettingServiceListModeWithSerial : AsyncIPSettingService
    {

        /// <summary>
        /// Created in Init, so it is null until Init runs.
        /// </summary>
        protected ConcurrentDictionary<string, NetworkSettingInfo> Settings;
        /// <summary>
        /// Filled during CheckFormat as part of the duplicate-serial check, then cleared and
        /// rebuilt in Init. Discovery tasks only read it.
        /// </summary>
        private HashSet<string> TargetSerials = new HashSet<string>();

        public AsyncIPSettingServiceListModeWithSerial(DeviceVendor vendor) : base(vendor)
        {
            ConfirmMessage = "リストモード（シリアル指定あり）で自動IP設定を実行します。\nよろしいですか？";
        }

        public override bool CheckFormat(List<string> fileStrings)
        {
            HashSet<string> usedIPAddresses = new HashSet<string>();

            int line_num = 3;
            foreach (var line in fileStrings)
            {
                string[] strs = line.Split(',');
                if (strs.Count() != 6)
                {
                    ErrorString = string.Format("{0}行目のパラメータ数が不正です、リストモード(シリアル指定)ではパラメータ数は6です", line_num);
                    return false;
                }

                // The serial is not parsed as an address. It only has to be unique across rows.
                if (!TargetSerials.Add(strs[0])) {
                    ErrorString = string.Format("{0}行目にシリアルの重複を検出しました: {1}", line_num, strs[0]);
                    return false;
                }

                // Fields 1 to 5 must all parse as IP addresses.
                for (int i = 1; i != 6; ++i)
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(strs[i], out ip))
                    {
                        ErrorString = string.Format("{0}行目に不正なパラメータがあります : {1}", line_num, strs[i]);
                        return false;
                    }
                }

                // Two serials may not be given the same address.
                if (!usedIPAddresses.Add(strs[1]))
                {
                    ErrorString = string.Format("{0}行目にIPアドレスの重複を検出しました : {1}", line_num, strs[1]);
                    return false;
                }

                ++line_num;
            }

            return true;
        }

        /// <summary>
        /// Reports Processing only when the serial has a row. A missing row, a failed call or an
        /// exception all leave res false and report Error. The row stays in Settings after a
        /// failure because TryGetValue does not remove it.
        /// </summary>
        protected override async Task<bool> IPSetting(Device device, DeviceServiceBase service)
        {
            bool res = false;
            NetworkSettingInfo networkSetting = new NetworkSettingInfo();
            try
            {
                if (Settings.TryGetValue(device.Serial, out networkSetting))
                {
                    _IPSettingProgressCallback?.Invoke(device, IPSettingProgress.Processing);
                    res = await service.SetIPAddress(device, networkSetting.IPAddress, networkSetting.Mask, networkSetting.Gateway, networkSetting.PrimaryDNS, networkSetting.SecondaryDNS);
                }
            }
            catch (Exception e)
            {
                LOGGER.Error("Error IPSetting: msg={0}", e.ToString());
            }
            finally
            {
                if (!res)
                {
                    _IPSettingProgressCallback?.Invoke(device, IPSettingProgress.Error);
                }
                else
                {
                    // Only the success path reads networkSetting, and on that path TryGetValue has
                    // found a row.
                    device.IPAddress = networkSetting.IPAddress.ToString();
                    _IPSettingProgressCallback?.Invoke(device, IPSettingProgress.Finish);
                    IncrementCompletedNumber();
                    DecrementRemains();
                }
            }

            return res;
        }

        /// <summary>
        /// Turns off the network-interface requirement, then rebuilds TargetSerials and Settings
        /// from the validated rows. TryAdd keeps the first row for a serial, and CheckFormat has
        /// already rejected duplicates.
        /// </summary>
        public override bool Init(List<string> fileStrings)
        {
            isNetIfInfoNeeded = false;
            TargetSerials.Clear();
            Settings = new ConcurrentDictionary<string, NetworkSettingInfo>();
            foreach (var line in fileStrings)
            {
                string[] strs = line.Split(',');
                TargetSerials.Add(strs[0]);
                Settings.TryAdd(strs[0], new NetworkSettingInfo()
                {
                    IPAddress = IPAddress.Parse(strs[1]),
                    Mask = IPAddress.Parse(strs[2]),
                    Gateway = IPAddress.Parse(strs[3]),
                    PrimaryDNS = IPAddress.Parse(strs[4]),
                    SecondaryDNS = IPAddress.Parse(strs[5])
                });
            }

            Remains = Settings.Count;

            return true;
        }

        /// <summary>
        /// Works like the base discovery filter, except that the serial list replaces the
        /// network-membership check.
        /// </summary>
        protected override async Task<Device> DeviceDiscoveredProcess(IDiscoveredDevice discovered)
        {
            Device device = await DeviceServiceFactory.Factory(Vendor).CreateDeviceFromIDiscoveredDevice(discovered);
            if (device != null)
            {
                Device tmp;
                if(DiscoveredDevices.TryGetValue(device.Serial, out tmp))
                {
                    // 登録済みデバイスは見つかったものとして扱わない
                    return null;
                }

                if (TargetSerials.Contains(device.Serial))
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
