/*
 * Drives one vendor's device service and discovery against a local camera server at a fixed
 * loopback address, sharing the cloud hosts fixture so tests can read the cloud's device records.
 * Some tests swap the default camera for one built differently through RestartCamera, so the field
 * is not readonly and Dispose stops whichever camera is current. Most tests begin with ReadDevice
 * or CheckDeviceInfo, which load the DeviceInfo later calls depend on, then assert both the
 * returned values and the camera's stored parameters. Discovery across interfaces runs only when
 * JALVEREN_TEST_NET is 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Views.Windows;
using StandIns;
using Xunit;

namespace JalveRen.Tests
{
    public class VivotekTests : IClassFixture<CloudHosts>, IDisposable
    {
        /// <summary>
        /// The asserts take these as the address, serial and model the default camera answers with.
        /// </summary>
        private const string Ip = "127.0.0.13";
        private const string Serial = "0002D1000001";
        private const string ModelName = "VIVOTEK FD9389-EHV-v2";

        private VivotekCamera camera = new VivotekCamera();
        private readonly DeviceServiceBase service = DeviceServiceFactory.Factory(DeviceVendor.VIVOTEK);
        /// <summary>
        /// Kept so tests can compare against the cloud's device records.
        /// </summary>
        private readonly CloudHosts hosts;

        public VivotekTests(CloudHosts hosts)
        {
            this.hosts = hosts;
            camera.Start();
        }

        private void RestartCamera(VivotekCamera other)
        {
            // The current camera is disposed before the replacement starts, since both use the
            // same address.
            camera.Dispose();
            camera = other;
            camera.Start();
        }

        public void Dispose()
        {
            camera.Dispose();
        }

        private static bool InTestNetwork => Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") == "1";

        /// <summary>A device as the list holds it once its settings are read.</summary>
        private async Task<Device> ReadDevice()
        {
            var device = new Device { IPAddress = Ip, Serial = Serial, ModelName = ModelName };
            // Only the settings are read, without the cloud check; Permission true means the
            // camera accepted the credentials.
            device.DeviceInfo = await service.GetDeviceSetting(device);
            Assert.True(device.DeviceInfo.Permission);
            return device;
        }

        [Fact]
        public async Task DiscoverDevicesFindsCameraInTestNetwork()
        {
            if (!InTestNetwork)
            {
                return;
            }
            var found = Assert.Single(await service.DiscoverDevices(), d => d.Serial == Serial);
            Assert.Equal(Ip, found.IPAddress);
            Assert.Equal(ModelName, found.ModelName);

            // Through one interface; a device found there does not belong to another interface.
            var netIf = new NetworkInterfaceService();
            Assert.True(netIf.DiscoverInterface());
            netIf.SelectedInterface = netIf.InterfaceList.Single(i => i.IPAddress.ToString() == "192.0.2.1");
            // Asked through the selected interface with the root user and an empty password.
            var discovered = await DiscoverServiceFactory.Factory(DeviceVendor.VIVOTEK, netIf).DiscoverAddress(Ip, "root", "");
            Assert.Equal(Serial, discovered.SerialNumber);
            // The raw model has no vendor prefix; the Device built from it gets the prefixed name.
            Assert.Equal("FD9389-EHV-v2", discovered.RawModelName);
            var device = await service.CreateDeviceFromIDiscoveredDevice(discovered);
            // Dest records the interface the device was found through, which is what
            // IsBelongNetwork compares below.
            Assert.Equal("192.0.2.1", device.Dest);
            Assert.True(netIf.IsBelongNetwork(device));
            netIf.SelectedInterface = netIf.InterfaceList.Single(i => i.IPAddress.ToString() == "192.0.2.2");
            Assert.False(netIf.IsBelongNetwork(device));

            // Once Stop returns the scan's port is free, so a Start right after can bind it even
            // where sockets do not share a port (Windows).
            netIf.SelectedInterface = netIf.InterfaceList.Single(i => i.IPAddress.ToString() == "192.0.2.1");
            var scanner = DiscoverServiceFactory.Factory(DeviceVendor.VIVOTEK, netIf);
            scanner.Start();
            await Task.Delay(500);
            scanner.Stop();
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // ReuseAddress off makes Bind throw if the scan still held the port, so a
                // successful bind shows Stop released it.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                socket.Bind(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 5678));
            }

            // A scan time that is not whole seconds still ends at 100 percent.
            var progress = new List<int>();
            scanner.ProgressUpdate += (s, p) => progress.Add(p);
            await scanner.Discover(1500);
            // The expected 66 matches the first whole second, 1000 of 1500 ms, truncated, and the
            // final report is always 100.
            Assert.Equal(new[] { 66, 100 }, progress);
        }

        [Fact]
        public async Task DiscoverDeviceWithAddressAsksTheCamera()
        {
            var device = await service.DiscoverDeviceWithAddress(Ip);
            Assert.Equal(Serial, device.Serial);
            Assert.Equal(ModelName, device.ModelName);
            // Asked directly rather than through an interface, so Dest stays the unspecified
            // address.
            Assert.Equal("0.0.0.0", device.Dest);
        }

        [Fact]
        public async Task CheckCameraReadsSettingsModelAndCloud()
        {
            var device = new Device { IPAddress = Ip, Serial = Serial, ModelName = ModelName };
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            var info = Assert.IsType<VivotekDeviceSetting>(device.DeviceInfo);
            // The version is the last part of the camera's firmware string: a string ending in
            // -0100a gives 0100a.
            Assert.Equal("0100a", info.FirmwareVersion.ToString());
            Assert.Equal(BootProto.DHCP, info.BootProtoValue);
            Assert.Equal(Ip, info.IP);
            Assert.Equal(VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.None, info.FirmCustomizedId);
            // The model ID is a prefix joined to the raw model name.
            Assert.Equal("vvtk-FD9389-EHV-v2", device.Model.ID);
            // The token comes from the cloud's record for this serial, so the check reached the
            // cloud.
            Assert.Equal(hosts.Cloud.Devices.Single(d => d.Serial == Serial).DeviceToken, device.ServerInfo.DeviceToken);
            Assert.Null(await service.GetLicenseString(device));
        }

        [Fact]
        public async Task WrongPasswordOnSerialCloudDoesNotKnowIsUnauthorized()
        {
            // A serial the cloud does not know plus a password the service cannot use gives
            // Unauthorized, not a general failure.
            RestartCamera(new VivotekCamera(serial: "0002D1000009") { Password = "not-known" });
            var device = new Device { IPAddress = Ip, Serial = "0002D1000009", ModelName = ModelName };
            Assert.Equal(CheckDeviceInfoResult.Unauthorized, await service.CheckDeviceInfo(device));
            Assert.False(device.DeviceInfo.Permission);
        }

        [Fact]
        public async Task PeltezaFirmwareIsShownAndNotUpgraded()
        {
            RestartCamera(new VivotekCamera(extendedModelName: "FD9389-EHV-v2-PELTEZA"));
            var device = await ReadDevice();
            var info = (VivotekDeviceSetting)device.DeviceInfo;
            Assert.Equal(VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.PELTEZA, info.FirmCustomizedId);
            // The suffix on the extended model name marks customized firmware, and the product
            // number gets its own prefix.
            Assert.Equal("pelteza-FD9389-EHV-v2", info.ProductNumber);
            // The upgrade reports true but leaves the firmware string unchanged, so customized
            // firmware is never replaced.
            Assert.True(await service.UpgradeSystemFirmware(device));
            Assert.Equal("FD9389-EHV-v2-VVTK-0100a", camera.Params["system_info_firmwareversion"]);
        }

        [Fact]
        public async Task InitializeInstallsAgentThenTokenAndPassword()
        {
            // PIR is enabled so initialization picks the PIR event script checked below.
            camera.Params["pir_enable"] = "1";
            var device = new Device { IPAddress = Ip, Serial = Serial, ModelName = ModelName };
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            Assert.Equal(InitializeDeviceResult.OK, await service.InitializeDevice(device));
            var token = device.ServerInfo.DeviceToken;
            Assert.Equal(token, camera.Token);
            // The password is a two-character prefix plus the token's first 14 characters, 16 in
            // all.
            Assert.Equal("a0" + token.Substring(0, 14), camera.Password);
            // The module list can hold null slots, which are skipped; the order shows agent before
            // client.
            Assert.Equal(new[] { "safieagent", "safieclient" }, camera.Modules.Where(m => m != null && m["status"] == "on").Select(m => m["name"]));
            Assert.Equal("0", device.DeviceInfo.EvvoniaAgentIndex);
            // Reading again with the device's updated credentials shows the camera accepts the new
            // password.
            var check = await service.GetDeviceSetting(device);
            Assert.True(check.Permission);
            Assert.Equal(("1.3.0", "1.3.0"), (check.EvvoniaAgentVersion, check.EvvoniaClientVersion));
            // The camera has a PIR sensor and no custom event yet, so it got the PIR script.
            Assert.Contains("PIR trigger", camera.EventScript);
            Assert.Equal("pir2di", camera.Params["event_customtaskfile_i0_name"]);
        }

        [Fact]
        public async Task SystemFirmwareUpgradedWhenCloudRecommendsOne()
        {
            var device = new Device { IPAddress = Ip, Serial = Serial, ModelName = ModelName };
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            var before = device.DeviceInfo.FirmwareVersion;
            var progress = new List<InitializeDeviceProgress>();
            // The callback collects every progress step, so the download step can be checked.
            Assert.True(await service.UpgradeSystemFirmware(device, (d, p) => progress.Add(p)));
            Assert.Equal("FD9389-EHV-v2-VVTK-0102a", camera.Params["system_info_firmwareversion"]);
            Assert.Equal("0102a", device.DeviceInfo.FirmwareVersion.ToString());
            // CompareTo confirms the new version orders above the one read before the upgrade.
            Assert.True(device.DeviceInfo.FirmwareVersion.CompareTo(before) > 0);
            Assert.Contains(InitializeDeviceProgress.DownloadingSystemFw, progress);
        }

        [Fact]
        public async Task NetworkFixedThenDhcp()
        {
            var device = await ReadDevice();
            Assert.True(await service.SetIPAddress(device, IPAddress.Parse(Ip), IPAddress.Parse("255.255.255.0"),
                IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.53"), null));
            // The settings are read back from the camera rather than taken from the Device the
            // call updated.
            var info = (await ReadDevice()).DeviceInfo;
            Assert.Equal(BootProto.FixedIP, info.BootProtoValue);
            Assert.Equal("255.255.255.0", info.SubnetMask);
            Assert.Equal("127.0.0.53", info.PrimaryDNS);
            // The secondary DNS was passed as null and reads back as an empty string.
            Assert.Equal("", info.SecondaryDNS);

            Assert.True(await service.SetDHCPEnable(device));
            Assert.Equal(BootProto.DHCP, device.DeviceInfo.BootProtoValue);
            Assert.Equal(BootProto.DHCP, (await ReadDevice()).DeviceInfo.BootProtoValue);
        }

        [Fact]
        public async Task ImageSettingsAreWritten()
        {
            var device = await ReadDevice();
            // Values are passed as strings and read back unchanged from the camera.
            Assert.True(await service.SetDeviceSetting(device, new Dictionary<string, string>
            {
                { Device.DeviceSetting.VIVOTEK_PARAMETER_TIMEZONE, "320" },
                { Device.DeviceSetting.VIVOTEK_PARAMETER_FREQUENCY, "50" },
                { Device.DeviceSetting.VIVOTEK_PARAMETER_EXPOSURE, "8" },
            }));
            var info = (await ReadDevice()).DeviceInfo;
            Assert.Equal("320", info.TimeZone);
            Assert.Equal("50", info.Frequency);
            Assert.Equal("8", info.Exposure);
        }

        [Fact]
        public async Task WifiListedButNotSet()
        {
            var device = await ReadDevice();
            var wifis = await service.FindAvailableWifis(device);
            // The SSIDs come back in the order of the camera's network table.
            Assert.Equal(camera.Networks.Keys, wifis.Select(w => w.SSID));
            Assert.Equal(-48, wifis[0].Signal);
            // This vendor's Wi-Fi is not set up by the program.
            Assert.False(await service.SetWifiSetting(device, "jr-office", "secret"));
        }

        [Fact]
        public async Task PasswordChangeThenServerReport()
        {
            var device = await ReadDevice();
            Assert.False(device.DeviceInfo.PasswordChanged);
            Assert.True(await service.ChangePassword(device, "cam-pass"));
            Assert.Equal("cam-pass", camera.Password);
            Assert.True(device.DeviceInfo.PasswordChanged);

            // The report call below runs with DeviceToken set to the changed password.
            device.ServerInfo = new Device.ServerSetting { DeviceToken = "cam-pass" };
            var report = Path.GetTempFileName();
            Assert.True(await service.GetServerReport(device, report));
            // The report is plain text that includes the camera's log entry for the password
            // change.
            Assert.Contains("root password changed", File.ReadAllText(report));
            File.Delete(report);
        }

        [Fact]
        public async Task FactoryResetClearsPasswordAndSettings()
        {
            var device = await ReadDevice();
            // A static network is set first, so the reset has a change to undo.
            Assert.True(await service.SetDeviceSetting(device, new Dictionary<string, string> { { "network_type", "static" } }));
            Assert.True(await service.ChangePassword(device, "cam-pass"));
            device.ServerInfo = new Device.ServerSetting { DeviceToken = "cam-pass" };
            Assert.True(await service.ResetFactoryDefault(device, true));
            // The reset clears the password to empty and restores DHCP.
            Assert.Equal("", camera.Password);
            Assert.Equal(BootProto.DHCP, (await ReadDevice()).DeviceInfo.BootProtoValue);
        }

        [Fact]
        public async Task FormatSDCardAsExt4()
        {
            var device = await ReadDevice();
            Assert.Equal(InitializeDeviceResult.OK, await service.FormatSDCard(device));
            Assert.Equal("ext4", camera.SdFileSystem);
        }
    }
}
