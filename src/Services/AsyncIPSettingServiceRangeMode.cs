/*
 * Range mode. Each parameter line "start,end,mask,gateway,dns1,dns2" is expanded into one setting
 * per address from start to end, inclusive and in order, all sharing that line's mask, gateway and
 * DNS servers. The settings sit in a shared queue. Each device that passes its checks dequeues the
 * next setting, and a failed attempt puts its setting back at the tail. Remains starts at the
 * queue length. The list-mode subclass reuses this queue and IPSetting and supplies its own
 * CreateSettings.
 */
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    class AsyncIPSettingServiceRangeMode : AsyncIPSettingService
    {
        /// <summary>
        /// Filled by CreateSettings and shared by concurrent device tasks. TryDequeue hands each
        /// setting to a single task.
        /// </summary>
        protected ConcurrentQueue<NetworkSettingInfo> Settings;

        public AsyncIPSettingServiceRangeMode(DeviceVendor vendor) : base(vendor)
        {
            WarningMessage = "レンジモードで自動IP設定を実行します。\n" +
                             "このモードは意図しないカメラにIP設定が行われる可能性があります。\n" +
                             "本当に実行しますか？";
        }

        /// <summary>
        /// All six fields, including start and end, must parse as IP addresses. The end address
        /// must also pass IPCalc.Greater against the start address.
        /// </summary>
        public override bool CheckFormat(List<string> fileStrings) {
            foreach (var line in fileStrings)
            {
                string[] strs = line.Split(',');
                if (strs.Count() != 6)
                {
                    ErrorString = "パラメータ数が不正です、レンジモードではパラメータ数は6です";
                    return false;
                }

                foreach (var str in strs)
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(str, out ip))
                    {
                        ErrorString = "パラメータが不正です : " + str;
                        return false;
                    }
                }

                IPAddress start = IPAddress.Parse(strs[0]);
                IPAddress end = IPAddress.Parse(strs[1]);
                if (!IPCalc.Greater(end, start))
                {
                    ErrorString = "パラメータが不正です、終了アドレスは開始アドレスより大きくなくてはいけません";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An empty queue means no call is made, and the device is reported as Error. Exceptions
        /// are logged and treated as failure.
        /// </summary>
        protected override async Task<bool> IPSetting(Device device, DeviceServiceBase service)
        {
            bool res = false;
            NetworkSettingInfo networkSetting = null;
            try
            {
                if (Settings.TryDequeue(out networkSetting))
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
                    if (networkSetting != null)
                    {
                        // Returns the unused setting to the tail so another device can take it
                        // later. Order changes, because addresses queued after it are handed out
                        // first.
                        Settings.Enqueue(networkSetting);
                    }

                    _IPSettingProgressCallback?.Invoke(device, IPSettingProgress.Error);
                }
                else
                {
                    device.IPAddress = networkSetting.IPAddress.ToString();
                    _IPSettingProgressCallback?.Invoke(device, IPSettingProgress.Finish);
                    IncrementCompletedNumber();
                    DecrementRemains();
                }
            }

            return res;
        }

        /// <summary>
        /// Creates a fresh queue and then calls the virtual CreateSettings, which the list-mode
        /// subclass overrides.
        /// </summary>
        public override bool Init(List<string> fileStrings)
        {
            Settings = new ConcurrentQueue<NetworkSettingInfo>();

            return CreateSettings(fileStrings);
        }

        protected virtual bool CreateSettings(List<string> fileStrings)
        {
            foreach (var line in fileStrings)
            {
                string[] strs = line.Split(',');
                IPAddress start = IPAddress.Parse(strs[0]);
                IPAddress end = IPAddress.Parse(strs[1]);
                IPAddress currentIP;
                for (currentIP = start; currentIP != null; currentIP = IPCalc.Increment(currentIP))
                {
                    Settings.Enqueue(new NetworkSettingInfo()
                    {
                        IPAddress = currentIP,
                        Mask = IPAddress.Parse(strs[2]),
                        Gateway = IPAddress.Parse(strs[3]),
                        PrimaryDNS = IPAddress.Parse(strs[4]),
                        SecondaryDNS = IPAddress.Parse(strs[5])
                    });

                    if (currentIP.Equals(end))
                    {
                        break;
                    }
                }
                // A null address means the increment ran out before reaching end. Init then fails,
                // the factory reports an unknown error, and the settings already queued stay in
                // the queue.
                if(currentIP == null)
                {
                    return false;
                }
            }

            // Total across all lines. For example, lines covering 3 and 5 addresses give Remains =
            // 8.
            Remains = Settings.Count;

            return true;
        }
    }
}
