using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils;
using static JalveRen.Utils.HttpRequests;

namespace JalveRen.Services
{
    public class DeviceSettingWriter
    {
    }

    public partial class IProDeviceService : DeviceServiceBase
    {
        private const string IPRO_S3L_EXTMODE_VALUE_NAME = "s3l_extmode";
        private const int IPRO_SDFORMAT_CHECK_COUNT = 60;
        private const int IPRO_SDFORMAT_CHECK_INTERVAL = 5000;

        private static readonly IProSystemFirmwareResponseService ResponseService = new IProSystemFirmwareResponseService(new EvvoniaService());
        private static readonly SystemFirmwareDownloadService FirmwareDownloadService = new SystemFirmwareDownloadService();

        public IProDeviceService() : base(DeviceVendor.IPRO, "admin", "12345")
        {
        }

        /// <summary>
        /// Answer of /cgi-bin/adam.cgi?methodName=getApplicationList.
        /// </summary>
        [DataContract]
        public class GetApplicationResponse
        {
            [DataMember] public int appCount { get; set; }
            [DataMember] public List<AppListItem> appList { get; set; }

            [DataContract]
            public class AppListItem
            {
                [DataMember] public AppInfo appInfo { get; set; }
            }

            [DataContract]
            public class AppInfo
            {
                [DataMember] public string installId { get; set; }
                [DataMember] public List<AppName> appNameList { get; set; }
            }

            [DataContract]
            public class AppName
            {
                [DataMember] public string name { get; set; }
            }
        }

        protected Task<T> ExecuteRequest<T>(Device device, RequestToDevice<T> func) => ExecuteRequest(device, func, default(T));

        /// <summary>
        /// /cgi-bin/addon_info answers one line per add-on: "addon=installId,name,version,status".
        /// </summary>
        protected override async Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip)
        {
            var apps = new List<DeviceApp>();
            using (var response = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(ip).Path("/cgi-bin/addon_info").Build("&")), user, password))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                if (!response.IsSuccessStatusCode)
                {
                    LOGGER.Error("Error RequestApplicationList: msg={0}", response.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
                using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var fields = line.StartsWith("addon=") ? line.Substring(6).Split(',') : new string[0];
                        if (fields.Length == 4)
                        {
                            apps.Add(new DeviceApp { Index = fields[0], Name = fields[1], NiceName = fields[1], Version = fields[2], Status = fields[3] });
                        }
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// /cgi-bin/initial answers without login; its "initial" value is non-empty only while the
        /// camera is in its factory state, with no administrator registered.
        /// </summary>
        private async Task<string> GetInitialParam(Device device)
        {
            using (var response = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/initial").Build("&")), null, null))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return "";
                }
                using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
                {
                    return FindValue(reader, "initial") ?? "";
                }
            }
        }

        /// <summary>
        /// Value of the first "name=value" in the text, as in "iState=3" or a page script's
        /// s3l_extmode = "1" (quotes dropped); null when the name does not occur.
        /// </summary>
        private static string FindValue(TextReader reader, string name)
        {
            var pattern = new Regex(@"(?<!\w)" + Regex.Escape(name) + @"\s*=\s*[""']?([^""'&;<\s]*)");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var match = pattern.Match(line);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// A fresh one-time value from the camera, sent back as "Randomnum" with a request that
        /// changes the camera; "" when the camera gives none.
        /// </summary>
        private async Task<string> GetRandomParam(Device device, AccessInfo info)
        {
            using (var response = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/get_random").Build("&")), ROOT_USER, info.Password))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                if (!response.IsSuccessStatusCode)
                {
                    LOGGER.Error("Error GetRandomParam: msg={0}", response.ToString());
                    return "";
                }
                using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
                {
                    return FindValue(reader, "Randomnum") ?? "";
                }
            }
        }

        /// <summary>
        /// The octets of address as keyPrefix1 to keyPrefix4; nothing for a null address.
        /// </summary>
        private void AddOctets(ref Dictionary<string, string> parameters, IPAddress address, string keyPrefix)
        {
            if (address == null)
            {
                return;
            }
            var octets = address.GetAddressBytes();
            for (var i = 0; i < octets.Length; i++)
            {
                parameters.Add(keyPrefix + (i + 1), octets[i].ToString());
            }
        }

        /// <summary>
        /// Waits for the camera to restart: first until it stops answering (a camera still answering
        /// after downWaitSeconds is taken as restarted already), then until getinfo answers again
        /// with info's password, for at most timeout ms.
        /// </summary>
        private async Task<bool> WaitAfterReboot(Device device, AccessInfo info, int timeout = 120000, int downWaitSeconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < downWaitSeconds * 1000L && await IsAnswering(device, info))
            {
                await Task.Delay(1000);
            }
            watch.Restart();
            while (watch.ElapsedMilliseconds < timeout)
            {
                if (await IsAnswering(device, info))
                {
                    return true;
                }
                await Task.Delay(1000);
            }
            LOGGER.Error("WaitAfterReboot({0}): no answer after reboot.", device.Serial);
            return false;
        }

        private async Task<bool> IsAnswering(Device device, AccessInfo info)
        {
            try
            {
                using (var response = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/getinfo").AppendParameter("FILE", "1").Build("&")), ROOT_USER, info.Password))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // refused or cut off while restarting
                return false;
            }
        }

        /// <summary>
        /// Polls every second, for at most 10 minutes, until the camera answers in its factory
        /// state.
        /// </summary>
        private async Task<bool> WaitAfterFactoryReset(Device device)
        {
            for (var i = 0; i < 600; i++)
            {
                try
                {
                    if (!(await GetInitialParam(device)).IsNullOrEmpty())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // restarting
                }
                await Task.Delay(1000);
            }
            LOGGER.Error("WaitAfterFactoryReset({0}): camera did not come back.", device.Serial);
            return false;
        }

        /// <summary>
        /// Deletes a stopped add-on from the camera.
        /// </summary>
        private async Task<bool> RemoveExtApplication(string installId, string ipAddress, string user, string password)
        {
            using (var response = await HttpRequests.GetAsync2(
                new Uri(new CameraUrlBuilder(ipAddress)
                    .Path("/cgi-bin/adam.cgi")
                    .AppendParameter("methodName", "uninstallApplication")
                    .AppendParameter("installId", installId)
                    .Build("&")),
                user,
                password))
            {
                if (!response.IsSuccessStatusCode)
                {
                    LOGGER.Error("Error RemoveExtApplication: msg={0}", response.ToString());
                }
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// The package as the form's "file" part.
        /// </summary>
        private HttpContent CreateInstallContent(string filePath)
        {
            var content = new MultipartFormDataContent();
            var file = new StreamContent(File.OpenRead(filePath));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(file, "file", Path.GetFileName(filePath));
            return content;
        }

        /// <summary>
        /// The package with the "installId" of the add-on it replaces.
        /// </summary>
        private HttpContent CreateUpdateContent(string filePath, string evvoniaClientIndex)
        {
            var content = (MultipartFormDataContent)CreateInstallContent(filePath);
            content.Add(new StringContent(evvoniaClientIndex), "installId");
            return content;
        }

        /// <summary>
        /// Other add-ons are removed first (RemoveApplicationsExceptClient), then the client is
        /// installed or updated, its install id read back, and it is started unless running.
        /// </summary>
        public override async Task<bool> InstallEvvoniaApplication(Device device, string filePath)
        {
            if (!await RemoveApplicationsExceptClient(device))
            {
                LOGGER.Error("{0} : Failed to remove other applications", device.Serial);
                return false;
            }
            return await UploadAndStartEvvoniaApplication(device, filePath);
        }

        public override Task<bool> GetServerReport(Device device, string outputPath) => OutputDeviceLog(device, outputPath);

        public override Task<bool> ExecuteApplication(Device device, bool onOff) => ExecuteApplication(device, onOff, device.DeviceInfo.EvvoniaClientIndex);

        public override Task<bool> SetDHCPEnable(Device device) => SetIPAddress(device, true, null, null, null, null, null);

        public override Task<bool> SetIPAddress(Device device, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS)
            => SetIPAddress(device, false, ip, subnetMask, defaultGateway, primaryDNS, secondaryDNS);

        /// <summary>
        /// The camera has no LED the service can drive.
        /// </summary>
        public override Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration) => Task.FromResult(false);

        /// <summary>
        /// The camera has no Wi-Fi.
        /// </summary>
        public override Task<List<WifiInfo>> FindAvailableWifis(Device device) => Task.FromResult(new List<WifiInfo>());

        public override Task<bool> SetWifiSetting(Device device, string ssid, string password) => Task.FromResult(false);

        /// <summary>
        /// The IPRO settings are fixed (ramextend and SD card modes); parameterList is not used.
        /// </summary>
        public override Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList) => SetDeviceSetting(device, null, null);

        public override Task<bool> ReadyInstallationStatus(Device device) => GetEvvoniaAppInfo(device);

        /// <summary>
        /// The client receives the device token as JSON: {"token":"..."}.
        /// </summary>
        public override Task<bool> SetDeviceToken(Device device)
            => SetDeviceToken(device, new JObject { ["token"] = device.ServerInfo.DeviceToken }.ToString(Formatting.None));

        /// <summary>
        /// The camera has one kind of reset, so hard is not used.
        /// </summary>
        public override Task<bool> ResetFactoryDefault(Device device, bool hard) => ResetFactoryDefault(device);

        /// <summary>
        /// The camera offers no license text.
        /// </summary>
        public override Task<string> GetLicenseString(Device device) => Task.FromResult<string>(null);

        /// <summary>
        /// Uploads the model's default firmware when IProSystemFirmwareResponseService allows it
        /// for the camera's architecture and version; with nothing to upgrade the result is true.
        /// </summary>
        public override async Task<bool> UpgradeSystemFirmware(Device device, InitializeDeviceProgressDelegate callback = null)
        {
            if (callback == null)
            {
                callback = (dev, prog) => { };
            }

            var url = await ResponseService.GetRecommendedFirmwareURL(device);
            if (url.IsNullOrEmpty())
            {
                callback(device, InitializeDeviceProgress.UpgradeSystemNotNeeded);
                return true;
            }
            var version = await ResponseService.GetRecommendedFirmwareVersion(device);
            var filePath = Path.Combine(Path.GetTempPath(), "system_firm", $"{device.DeviceInfo.ProductNumber}_{version.Replace(".", "_")}");

            callback(device, InitializeDeviceProgress.DownloadingSystemFw);
            if (!await FirmwareDownloadService.Download(filePath, url))
            {
                callback(device, InitializeDeviceProgress.DownloadSystemFirmwareFailed);
                return false;
            }

            callback(device, InitializeDeviceProgress.UpgradingSystemFirmware);
            if (!await UploadSystemFirmware(device, filePath))
            {
                callback(device, InitializeDeviceProgress.UpgradeSystemFirmwareFailed);
                return false;
            }
            device.DeviceInfo = await GetDeviceSetting(device);
            callback(device, InitializeDeviceProgress.UpgradeSystemFirmwareSucceeded);
            return true;
        }
    }
}
