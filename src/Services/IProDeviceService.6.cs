using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalveRen.Constants;
using JalveRen.Models;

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

        public IProDeviceService() : base(DeviceVendor.IPRO, "admin", "12345")
        {
        }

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

        protected override Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip) => throw new NotImplementedException();
        private Task<string> GetInitialParam(Device device) => throw new NotImplementedException();
        private static string FindValue(TextReader reader, string name) => throw new NotImplementedException();
        private Task<string> GetRandomParam(Device device, AccessInfo info) => throw new NotImplementedException();
        private void AddOctets(ref Dictionary<string, string> parameters, IPAddress address, string keyPrefix) => throw new NotImplementedException();
        private Task<bool> WaitAfterReboot(Device device, AccessInfo info, int firstWait = 0, int timeoutSeconds = 0) => throw new NotImplementedException();
        private Task<bool> WaitAfterFactoryReset(Device device) => throw new NotImplementedException();
        private Task<bool> RemoveExtApplication_(string installId, string ipAddress, string user, string password) => throw new NotImplementedException();
        private HttpContent CreateInstallContent(string filePath) => throw new NotImplementedException();
        private HttpContent CreateUpdateContent(string filePath, string evvoniaClientIndex) => throw new NotImplementedException();

        public override Task<bool> InstallEvvoniaApplication(Device device, string filePath) => throw new NotImplementedException();
        public override Task<bool> GetServerReport(Device device, string outputPath) => throw new NotImplementedException();
        public override Task<bool> ExecuteApplication(Device device, bool onOff) => throw new NotImplementedException();
        public override Task<bool> SetDHCPEnable(Device device) => throw new NotImplementedException();
        public override Task<bool> SetIPAddress(Device device, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS) => throw new NotImplementedException();
        public override Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration) => throw new NotImplementedException();
        public override Task<List<WifiInfo>> FindAvailableWifis(Device device) => throw new NotImplementedException();
        public override Task<bool> SetWifiSetting(Device device, string ssid, string password) => throw new NotImplementedException();
        public override Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList) => throw new NotImplementedException();
        public override Task<bool> ReadyInstallationStatus(Device device) => throw new NotImplementedException();
        public override Task<bool> SetDeviceToken(Device device) => throw new NotImplementedException();
        public override Task<bool> ResetFactoryDefault(Device device, bool hard) => throw new NotImplementedException();
        public override Task<string> GetLicenseString(Device device) => throw new NotImplementedException();
    }
}
