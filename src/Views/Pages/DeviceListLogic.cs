using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalveRen.Models;
using JalveRen.Services;

namespace JalveRen.Views.Pages
{
    /// <summary>
    /// The decisions of DeviceListPage that are more than calling and showing. No WPF type here, so
    /// tests can run it.
    /// </summary>
    public static class DeviceListLogic
    {
        /// <summary>
        /// Keeps the discovered cameras on the network of the chosen interface; all of them when
        /// none is chosen.
        /// </summary>
        public static List<Device> InSelectedNetwork(List<Device> devices, NetworkInterfaceService netIfService)
        {
            if (netIfService.SelectedInterface == null)
            {
                return devices;
            }
            return devices.Where(d => netIfService.SelectedInterface.IsBelongNetwork(d.IPAddress)).ToList();
        }

        /// <summary>
        /// The selected cameras a job may work on, or null with the message to show. A job that
        /// changes a camera needs its settings read with permission.
        /// </summary>
        public static List<Device> ChooseDevices(IEnumerable<Device> selected, bool onlyOne, bool needPermission, out string message)
        {
            var devices = selected.ToList();
            message = null;
            if (devices.Count == 0)
            {
                message = "カメラを選択してください。";
                return null;
            }
            if (onlyOne && devices.Count > 1)
            {
                message = "カメラを1台だけ選択してください。";
                return null;
            }
            if (needPermission)
            {
                var denied = devices.Where(d => d.DeviceInfo == null || !d.DeviceInfo.Permission).Select(d => d.Serial).ToList();
                if (denied.Count > 0)
                {
                    message = "カメラの権限がありません。" + Environment.NewLine + string.Join(Environment.NewLine, denied);
                    return null;
                }
            }
            return devices;
        }

        /// <summary>
        /// SubscriptionWindow has no Confirmed flag: it closes itself only once owner, plan and a
        /// contract date on the 1st are all chosen.
        /// </summary>
        public static bool IsSubscriptionConfirmed(SubscriptionItem plan, EvvoniaUser owner, DateTime contractDate)
        {
            return plan != null && owner != null && contractDate != default(DateTime) && contractDate.Day == 1;
        }

        /// <summary>
        /// The cloud calls of a confirmed SubscriptionWindow. Returns null when all succeeded,
        /// else the message of the step that failed (later steps are not run).
        /// </summary>
        public static async Task<string> Subscribe(string deviceID, SubscriptionItem plan, DateTime contractDate, EvvoniaUser owner, DeviceGroup group, EvvoniaUser installer)
        {
            if (!await EvvoniaService.CreateSubscription(deviceID, plan.ID, contractDate))
            {
                return "契約の作成に失敗しました。";
            }
            if (await EvvoniaService.ActivateDevice(deviceID, owner.Number) == null)
            {
                return "オーナーへのアクティベーションに失敗しました。";
            }
            if (group != null && !await EvvoniaService.RegistDeviceToGroup(deviceID, group.ID))
            {
                return "デバイスグループの登録に失敗しました。";
            }
            if (installer != null && !await EvvoniaService.RegistInstaller(deviceID, owner.Number, installer.Number))
            {
                return "設置者の登録に失敗しました。";
            }
            return null;
        }
    }
}
