using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Services
{
    public class AxisDeviceService : DeviceServiceBase
    {
        public AxisDeviceService() : base(DeviceVendor.AXIS, "root", "pass")
        {
        }

        public Task SetDefaultRootPasswordIfNeeded(Device device, bool force) => throw new NotImplementedException();
        public Task<bool> ExecuteApplicationAsync(Device device, bool apply, string appName) => throw new NotImplementedException();
        public Task<Tuple<bool, byte[], Exception>> UploadApplicationWithResponse(Device device, string filePath, CancellationToken token) => throw new NotImplementedException();

        public override Task<bool> InstallEvvoniaApplication(Device device, string filePath) => throw new NotImplementedException();
        public override Task<Device.DeviceSetting> GetDeviceSetting(Device device) => throw new NotImplementedException();
        public override Task<bool> GetServerReport(Device device, string outputPath) => throw new NotImplementedException();
        protected override Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip) => throw new NotImplementedException();
        public override Task<bool> ExecuteApplication(Device device, bool onOff) => throw new NotImplementedException();
        public override Task<bool> UploadApplication(Device device, string filePath) => throw new NotImplementedException();
        public override Task<bool> SetDHCPEnable(Device device) => throw new NotImplementedException();
        public override Task<bool> SetIPAddress(Device device, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS) => throw new NotImplementedException();
        public override Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration) => throw new NotImplementedException();
        public override Task<List<WifiInfo>> FindAvailableWifis(Device device) => throw new NotImplementedException();
        public override Task<bool> SetWifiSetting(Device device, string ssid, string password) => throw new NotImplementedException();
        public override Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList) => throw new NotImplementedException();
        public override Task<bool> ReadyInstallationStatus(Device device) => throw new NotImplementedException();
        public override Task<bool> SetDeviceToken(Device device) => throw new NotImplementedException();
        public override Task<bool> ChangePassword(Device device, string password) => throw new NotImplementedException();
        public override Task<bool> ResetFactoryDefault(Device device, bool hard) => throw new NotImplementedException();
        public override Task<string> GetLicenseString(Device device) => throw new NotImplementedException();
    }

    public static class AxisSpeaker
    {
        public static bool IsSpeakerModel(Device device) => throw new NotImplementedException();
    }

    public class AxisDiscoverService : DiscoverServiceBase
    {
        public override Task Discover(int timeout = 1000) => throw new NotImplementedException();
        public override Task<IDiscoveredDevice> DiscoverAddress(string address, string user, string password, int timeout = 1000) => throw new NotImplementedException();
        public override void Start() => throw new NotImplementedException();
        public override void Stop() => throw new NotImplementedException();
    }
}
