/*
 * Runs the DeviceVendor.AXIS service, discovery, shipment and DeviceViewModel against an
 * AxisCamera object at Ip, asserting what the service reports and what it leaves in the camera's
 * Parameters, Apps, RootPassword and UploadedFiles. xUnit makes a new AxisTests for each test, so
 * every test gets a freshly started camera, which Dispose stops, while one CloudHosts fixture
 * serves the whole class. Read only fetches the settings of a Device built from serial, address
 * and model. Check runs CheckDeviceInfo, which also fills DeviceInfo, Model and ServerInfo. The
 * network discovery test needs JALVEREN_TEST_NET set to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Views.Windows;
using StandIns;
using Xunit;

namespace JalveRen.Tests
{
    public class AxisTests : IClassFixture<CloudHosts>, IDisposable
    {
        private const string Ip = "127.0.0.11";
        private const string Serial = "ACCC8E000001";
        private readonly AxisCamera camera;
        private readonly DeviceServiceBase service = DeviceServiceFactory.Factory(DeviceVendor.AXIS);

        public AxisTests(CloudHosts hosts)
        {
            // The discovery test needs the SSDP answer, which only the test network allows.
            camera = new AxisCamera(ssdpInterface: Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") == "1" ? "192.0.2.2" : null);
            camera.Start();
        }

        public void Dispose()
        {
            camera.Dispose();
        }

        /// <summary>
        /// Skips CheckDeviceInfo and reads the settings straight away; the Permission assert fails
        /// the test at once if the camera did not grant access, before any later step can fail for
        /// a less clear reason.
        /// </summary>
        private async Task<Device> Read()
        {
            var device = new Device { Serial = Serial, IPAddress = Ip, ModelName = "AXIS M3085-V" };
            device.DeviceInfo = await service.GetDeviceSetting(device);
            Assert.True(device.DeviceInfo.Permission);
            return device;
        }

        /// <summary>
        /// Besides requiring OK, this leaves DeviceInfo, Model and ServerInfo filled on the device,
        /// as the first test asserts, and the later service calls work on that state.
        /// </summary>
        private async Task<Device> Check()
        {
            var device = new Device { Serial = Serial, IPAddress = Ip, ModelName = "AXIS M3085-V" };
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            return device;
        }

        [Fact]
        public async Task CheckCameraAndWrongPassword()
        {
            // The running safiecam app is added before the check so that the check reports its
            // version 1.2.0 as EvvoniaClientVersion and its name as EvvoniaClientIndex.
            camera.Apps.Add(new AxisCamera.App { Name = "safiecam", NiceName = "Client", Vendor = "Evvonia", Version = "1.2.0", Status = "Running" });
            var device = await Check();
            var info = device.DeviceInfo;
            Assert.Equal(("M3085-V", "10.12.182", "armv7hf"), (info.ProductNumber, info.FirmwareVersion.ToString(), info.Architecture.ToString()));
            Assert.Equal((BootProto.DHCP, Ip, "255.0.0.0"), (info.BootProtoValue, info.IP, info.SubnetMask));
            Assert.Equal(("CET-1CEST,M3.5.0,M10.5.0/3", "50", "auto"), (info.TimeZone, info.Frequency, info.Exposure));
            Assert.Equal(("1.2.0", "safiecam"), (info.EvvoniaClientVersion, info.EvvoniaClientIndex));
            Assert.False(info.PasswordChanged);
            Assert.Equal("AXIS M3085-V", device.Model.ID);
            Assert.Equal("7f3a9c21d4e85b60a1c2e3f405b6c7d8", device.ServerInfo.DeviceToken);

            // Neither the camera nor the cloud lets this one in.
            camera.RootPassword = "other";
            // A serial of its own, so both refusals are tested with a device the earlier check
            // never saw; Unauthorized must also leave Permission false in the DeviceInfo it sets.
            var stranger = new Device { Serial = "ACCC8E009999", IPAddress = Ip, ModelName = "AXIS M3085-V" };
            Assert.Equal(CheckDeviceInfoResult.Unauthorized, await service.CheckDeviceInfo(stranger));
            Assert.False(stranger.DeviceInfo.Permission);
        }

        [Fact]
        public async Task InitializeInstallsStartsWritesTokenAndPassword()
        {
            var device = await Check();
            // Here the camera starts without safiecam, and afterwards it must hold version 1.3.0,
            // running.
            Assert.Equal(InitializeDeviceResult.OK, await service.InitializeDevice(device));

            var client = camera.Apps.Single(x => x.Name == "safiecam");
            Assert.Equal(("1.3.0", "Running"), (client.Version, client.Status));
            // One token serves twice: the app receives it, and it becomes the root password, which
            // is why GetDeviceSetting then reports PasswordChanged.
            Assert.Equal(device.ServerInfo.DeviceToken, client.Token);
            Assert.Equal(device.ServerInfo.DeviceToken, camera.RootPassword);
            Assert.True((await service.GetDeviceSetting(device)).PasswordChanged);
        }

        [Fact]
        public async Task PluginInstallSetsRootPasswordFirst()
        {
            // A camera whose root account is not set yet: the settings cannot be read before.
            camera.RootPassword = null;
            // CreateForbidden marks the settings as unreadable, and the model is fetched by hand,
            // because no check has run to fill either of them.
            var device = new Device { Serial = Serial, IPAddress = Ip, ModelName = "AXIS M3085-V", DeviceInfo = Device.DeviceSetting.CreateForbidden() };
            device.Model = await DeviceModelService.GetModel(device.ModelName);
            var model = new DeviceViewModel(device);

            // Passes no observer, so the install path is also tested without one.
            await model.InstallApplicationAsync(null, default, PluginId.PeopleCounter);

            Assert.Equal("インストール正常終了 ver.1.10.0", model.StateText.Value);
            // The install sets the root password to pass before it uploads tvpc;
            // ShipmentSkipsSpeakers logs in with the same password.
            Assert.Equal("pass", camera.RootPassword);
            Assert.Equal("Running", camera.Apps.Single(x => x.Name == "tvpc").Status);
        }

        /// <summary>
        /// Records only whether OnCompleted was called, because the firmware test checks just that
        /// the work ended; values and errors are ignored.
        /// </summary>
        private class Ends : IObserver<int>
        {
            public bool Completed { get; private set; }
            public void OnCompleted() => Completed = true;
            public void OnError(Exception error) { }
            public void OnNext(int value) { }
        }

        [Fact]
        public async Task PluginRefusedOnFirmware8()
        {
            // The firmware version is lowered before the check, so DeviceInfo already holds 8.40.4
            // when the install decides; the refusal names both versions and nothing is uploaded.
            camera.Parameters["root.Properties.Firmware.Version"] = "8.40.4";
            var model = new DeviceViewModel(await Check());
            var ends = new Ends();

            await model.InstallApplicationAsync(ends, default, PluginId.PeopleCounter);

            Assert.Equal("AXIS People Counter 1.10.0はAXIS firmware 8.40.4に対応していません", model.StateText.Value);
            Assert.Empty(camera.UploadedFiles);
            // The observer learns that the work ended.
            Assert.True(ends.Completed);
        }

        [Fact]
        public async Task SystemFirmwareUpgradeWhenRecommended()
        {
            var device = await Check();
            var progress = new List<InitializeDeviceProgress>();
            // The first call moves the camera from 10.12.182 to 11.11.73 and updates both the
            // camera parameter and DeviceInfo, and its last progress report must be
            // UpgradeSystemFirmwareSucceeded.
            Assert.True(await service.UpgradeSystemFirmware(device, (d, p) => progress.Add(p)));

            Assert.Equal("11.11.73", camera.Parameters["root.Properties.Firmware.Version"]);
            Assert.Equal("11.11.73", device.DeviceInfo.FirmwareVersion.ToString());
            Assert.Equal(InitializeDeviceProgress.UpgradeSystemFirmwareSucceeded, progress.Last());

            // Now the camera has the recommended firmware.
            Assert.True(await service.UpgradeSystemFirmware(device, (d, p) => progress.Add(p)));
            Assert.Equal(InitializeDeviceProgress.UpgradeSystemNotNeeded, progress.Last());
        }

        [Fact]
        public async Task NetworkFixedAddressThenDhcp()
        {
            var device = await Read();
            Assert.True(await service.SetIPAddress(device, IPAddress.Parse("192.168.0.90"), IPAddress.Parse("255.255.255.0"),
                IPAddress.Parse("192.168.0.1"), IPAddress.Parse("192.168.0.2"), null));

            Assert.Equal(("none", "192.168.0.90", "255.255.255.0", "192.168.0.1", "192.168.0.2", "0.0.0.0"),
                (camera.Parameters["root.Network.BootProto"], camera.Parameters["root.Network.eth0.IPAddress"],
                camera.Parameters["root.Network.eth0.SubnetMask"], camera.Parameters["root.Network.DefaultRouter"],
                camera.Parameters["root.Network.Resolver.NameServer1"], camera.Parameters["root.Network.Resolver.NameServer2"]));
            // SetIPAddress also moves device.IPAddress to the new address and marks DeviceInfo as
            // FixedIP, so the test has to point the device back at Ip before the next call.
            Assert.Equal("192.168.0.90", device.IPAddress);
            Assert.Equal(BootProto.FixedIP, device.DeviceInfo.BootProtoValue);

            // The stand-in keeps answering on its own address.
            device.IPAddress = Ip;
            Assert.True(await service.SetDHCPEnable(device));
            Assert.Equal("dhcp", camera.Parameters["root.Network.BootProto"]);
            Assert.Equal(BootProto.DHCP, device.DeviceInfo.BootProtoValue);
        }

        [Fact]
        public async Task ImageSettingsOfTheSettingWindow()
        {
            var device = await Read();
            // As DeviceSettingWindow.GetParameterList builds them for AXIS.
            var parameters = new Dictionary<string, string>
            {
                {Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE, "JST-9"},
                {Device.DeviceSetting.AXIS_PARAMETER_FREQUENCY, "60"},
                {Device.DeviceSetting.AXIS_PARAMETER_EXPOSURE, "flickerfree60"},
                {Device.DeviceSetting.AXIS_PARAMETER_FREQ_SET, "60"},
            };
            Assert.True(await service.SetDeviceSetting(device, parameters));

            // The FREQ_SET key is checked on the camera itself, while the other three keys are
            // checked through a new GetDeviceSetting.
            Assert.Equal("60", camera.Parameters[Device.DeviceSetting.AXIS_PARAMETER_FREQ_SET]);
            var again = await service.GetDeviceSetting(device);
            Assert.Equal(("JST-9", "60", "flickerfree60"), (again.TimeZone, again.Frequency, again.Exposure));

            // A parameter the camera lacks is refused, and nothing is written.
            parameters[Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE] = "UTC0";
            parameters["root.ImageSource.I9.Sensor.Exposure"] = "auto";
            Assert.False(await service.SetDeviceSetting(device, parameters));
            Assert.Equal("JST-9", camera.Parameters[Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE]);
        }

        [Fact]
        public async Task WifiScanAndSetting()
        {
            var device = await Read();
            var wifis = await service.FindAvailableWifis(device);
            // The expected list keeps the camera's order and pairs each SSID with its signal in
            // dBm.
            Assert.Equal(new[] { ("office-ap", -42), ("guest-ap", -71) }, wifis.Select(x => (x.SSID, x.Signal)));

            Assert.True(await service.SetWifiSetting(device, "office-ap", "secret-key"));
            // The SSID and key must land in the Wireless parameters exactly as passed.
            Assert.Equal(("office-ap", "secret-key"), (camera.Parameters["root.Network.Wireless.SSID"], camera.Parameters["root.Network.Wireless.PSK"]));
        }

        [Fact]
        public async Task LicenseTextAndServerReport()
        {
            var device = await Read();
            // The license text is expected to start with the model name and the firmware version
            // 10.12.182.
            Assert.StartsWith("AXIS M3085-V Network Camera firmware 10.12.182", await service.GetLicenseString(device));

            var path = Path.Combine(Path.GetTempPath(), "axis-serverreport.txt");
            // The report is written to a fixed file in the temp folder and must contain the serial
            // and the text vmd 4.5-5 Running.
            Assert.True(await service.GetServerReport(device, path));
            var report = File.ReadAllText(path);
            Assert.Contains(Serial, report);
            Assert.Contains("vmd 4.5-5 Running", report);
            File.Delete(path);
        }

        [Fact]
        public async Task FactoryResetSoftKeepsNetworkHardDoesNot()
        {
            var device = await Read();
            Assert.True(await service.SetDeviceSetting(device, new Dictionary<string, string> { { Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE, "JST-9" } }));
            camera.Parameters["root.Network.BootProto"] = "none";

            // A soft reset (false) brings the time zone back to its default, keeps BootProto at
            // none and removes every app.
            Assert.True(await service.ResetFactoryDefault(device, false));
            Assert.Equal("CET-1CEST,M3.5.0,M10.5.0/3", camera.Parameters[Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE]);
            Assert.Equal("none", camera.Parameters["root.Network.BootProto"]);
            Assert.Empty(camera.Apps);

            // A hard reset (true) also returns BootProto to dhcp.
            Assert.True(await service.ResetFactoryDefault(device, true));
            Assert.Equal("dhcp", camera.Parameters["root.Network.BootProto"]);
        }

        [Fact]
        public async Task DiscoverWithAddress()
        {
            // Serial and model are read from the camera at the given address, with no Device built
            // beforehand.
            var device = await service.DiscoverDeviceWithAddress(Ip);
            Assert.Equal((Serial, Ip, "AXIS M3085-V"), (device.Serial, device.IPAddress, device.ModelName));

            // A camera whose password is no longer the default one is not found this way.
            camera.RootPassword = "changed";
            Assert.Null(await service.DiscoverDeviceWithAddress(Ip));
        }

        [Fact]
        public async Task DiscoverOnTheNetwork()
        {
            // Outside the test network the camera sends no SSDP answer, so the test returns at
            // once and passes.
            if (Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") != "1")
            {
                return;
            }
            var devices = await service.DiscoverDevices();
            // Exactly one device must answer, namely the camera at Ip with its serial and model.
            var device = Assert.Single(devices);
            Assert.Equal((Serial, Ip, "AXIS M3085-V"), (device.Serial, device.IPAddress, device.ModelName));
        }

        /// <summary>
        /// Derives only to reach DeviceDiscoveredProcess, so that the test can feed it discovered
        /// devices directly.
        /// </summary>
        private class Shipment : AsyncShipmentService
        {
            public Task<Device> Discovered(IDiscoveredDevice discovered) => DeviceDiscoveredProcess(discovered);
        }

        [Fact]
        public async Task ShipmentSkipsSpeakers()
        {
            // A second camera with product number C1310-E on an address of its own; the using
            // block stops it even when an assert fails.
            using (var speaker = new AxisCamera("127.0.0.15", productNumber: "C1310-E"))
            {
                speaker.Start();
                var discover = new AxisDiscoverService();
                var shipment = new Shipment();
                // The C1310-E camera gives null, while the camera at Ip, found with the same
                // credentials, yields a Device with that address.
                Assert.Null(await shipment.Discovered(await discover.DiscoverAddress("127.0.0.15", "root", "pass")));
                Assert.Equal(Ip, (await shipment.Discovered(await discover.DiscoverAddress(Ip, "root", "pass"))).IPAddress);
            }
        }
    }
}
