/*
 * List mode without serials. Each parameter line gives one setting of five addresses: IP, mask,
 * gateway, primary DNS and secondary DNS. The class reuses the range-mode queue and IPSetting, so
 * each discovered device takes the next unused row in file order, whichever device it is. The
 * inherited Init creates the queue and then calls this class's CreateSettings.
 */
using JalveRen.Constants;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace JalveRen.Services
{
    class AsyncIPSettingServiceListMode : AsyncIPSettingServiceRangeMode
    {

        public AsyncIPSettingServiceListMode(DeviceVendor vendor) : base(vendor)
        {
            // Assigned as a warning rather than a confirmation, the same as range mode.
            WarningMessage = "リストモード（シリアル指定なし）で自動IP設定を実行します。\n" +
                             "このモードは意図しないカメラにIP設定が行われる可能性があります。\n" +
                             "本当に実行しますか？";
        }

        public override bool CheckFormat(List<string> fileStrings)
        {
            // Starts at 3 because the factory removed the two header lines before this call.
            int line_num = 3;
            HashSet<string> usedIPAddresses = new HashSet<string>();

            foreach (var line in fileStrings)
            {
                string[] strs = line.Split(',');
                if (strs.Count() != 5)
                {
                    ErrorString = string.Format("{0}行目のパラメータ数が不正です、リストモードではパラメータ数は5です", line_num);
                    return false;
                }

                foreach (var str in strs)
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(str, out ip))
                    {
                        ErrorString = string.Format("{0}行目に不正なパラメータがあります : {1}", line_num, str);
                        return false;
                    }
                }

                // Only the first field, the address to assign, must be unique. Masks, gateways and
                // DNS servers may repeat across rows.
                if (!usedIPAddresses.Add(strs[0]))
                {
                    ErrorString = string.Format("{0}行目にIPアドレスの重複を検出しました : {1}", line_num, strs[0]);
                    return false;
                }

                ++line_num;
            }

            return true;
        }

        /// <summary>
        /// Repeats the CheckFormat checks while building the queue, so a bad row fails Init on its
        /// own.
        /// </summary>
        protected override bool CreateSettings(List<string> fileStrings)
        {
            int line_num = 3;
            HashSet<string> usedIPAddress = new HashSet<string>();

            foreach (var line in fileStrings)
            {
                string[] strs = line.Split(',');
                if (strs.Count() != 5)
                {
                    ErrorString = string.Format("{0}行目のパラメータ数が不正です、リストモードではパラメータ数は5です", line_num);
                    return false;
                }

                foreach (var str in strs)
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(str, out ip))
                    {
                        ErrorString = string.Format("{0}行目に不正なパラメータがあります : {1}", line_num, str);
                        return false;
                    }
                }

                if (!usedIPAddress.Add(strs[0]))
                {
                    ErrorString = string.Format("{0}行目にIPアドレスの重複を検出しました : {1}", line_num, strs[0]);
                    return false;
                }

                Settings.Enqueue(new NetworkSettingInfo()
                {
                    IPAddress = IPAddress.Parse(strs[0]),
                    Mask = IPAddress.Parse(strs[1]),
                    Gateway = IPAddress.Parse(strs[2]),
                    PrimaryDNS = IPAddress.Parse(strs[3]),
                    SecondaryDNS = IPAddress.Parse(strs[4])
                });
                ++line_num;
            }

            // One setting per row. For example, a file with three parameter rows gives Remains =
            // 3.
            Remains = Settings.Count;

            return true;
        }
    }
}
