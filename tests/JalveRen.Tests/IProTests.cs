/*
 * Exercises one vendor's device service end to end against a local camera server started fresh for
 * every test, with the cloud hosts shared through an xUnit class fixture. Most tests call
 * CheckedDevice first, because the later service calls read the model, DeviceInfo and ServerInfo
 * that CheckDeviceInfo fills into the Device. Each test then drives one operation and asserts two
 * things: the Device fields the service updated, and the camera's own state or its command log.
 * The network-wide part of discovery runs only when JALVEREN_TEST_NET is 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own camera and service, while
    /// CloudHosts is created once for the class and disposed after its last test.
    /// </summary>
    public class IProTests : IClassFixture<CloudHosts>, IDisposable
    {
        private readonly IProCamera camera = new IProCamera();
        /// <summary>
        /// The factory returns the vendor implementation; vendor-specific results are reached by
        /// casting DeviceInfo to IProDeviceSetting.
        /// </summary>
        private readonly DeviceServiceBase service = DeviceServiceFactory.Factory(DeviceVendor.IPRO);

        public IProTests(CloudHosts hosts)
        {
            // Started here and stopped in Dispose, so each test talks to a running camera and the
            // next test's camera only starts after this one is gone.
            camera.Start();
        }

        public void Dispose()
        {
            camera.Dispose();
        }

        /// <summary>
        /// Builds a Device from serial and address alone, as a freshly found camera would be, and
        /// fails the test at once unless the check succeeds; the returned Device then carries what
        /// later calls need.
        /// </summary>
        private async Task<Device> CheckedDevice()
        {
            var device = new Device { Serial = camera.Serial, IPAddress = camera.Address };
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            return device;
        }

        [Fact]
        public async Task CheckFillsSettingAndInitialCameraGivesDefault()
        {
            // The client app is added, running and at an older version, before the check, so the
            // check can report its install id, version and status.
            var client = camera.AddApp(service.CLIENT_APP_NAME, "1.2.0", true);
            camera.ExtAppMode = true;
            var device = await CheckedDevice();

            var setting = (IProDeviceSetting)device.DeviceInfo;
            Assert.Equal("WV-S1136", device.Model.ID);
            Assert.True(device.ServerInfo.IsActivated);
            // Comparing tuples checks all five SD and architecture values in one assert and shows
            // every mismatch in one failure message.
            Assert.Equal((IProDeviceSetting.IPRO_ARCHITECTURE_ID.s3l, IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_ENABLE, true, 30000, 1024),
                (setting.ArchitectureID, setting.SupportSDCard, setting.SDCardExtMode, setting.SDCardTotalSize, setting.SDCardRemainSize));
            // The client index is the install id the camera assigned in AddApp, not a position in
            // a list.
            Assert.Equal((client.InstallId, "1.2.0", "running"), (setting.EvvoniaClientIndex, setting.EvvoniaClientVersion, setting.EvvoniaClientStatus));
            Assert.True(setting.InitializedRootPassword);
        }

        [Fact]
        public async Task FactoryStateCameraIsCheckedAndInitialized()
        {
            // A null password gives a camera in factory state, whose root account was never set
            // up.
            camera.Password = null;
            // as the LAN search names it and the device list page presets it
            var device = new Device { Serial = camera.Serial, IPAddress = camera.Address, ModelName = "IPRO " + camera.Model,
                DeviceInfo = Device.DeviceSetting.CreateForbidden(), ServerInfo = Device.ServerSetting.CreateNotFound() };

            // The check still succeeds and replaces the forbidden and not-found placeholders with
            // values read from the camera.
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            Assert.Equal("WV-S1136", device.Model.ID);
            Assert.False(((IProDeviceSetting)device.DeviceInfo).InitializedRootPassword);

            // nothing is sent to a camera whose root account is not set up
            Assert.Equal(InitializeDeviceResult.ChangeSettingFailed, await service.InitializeDevice(device));
            // A log holding only the boot entry shows InitializeDevice sent no request at all, not
            // even a partial change, before it failed.
            Assert.Equal(new[] { "boot " + camera.Model + " " + camera.Serial }, camera.Log);
        }

        [Fact]
        public async Task InitializeSetsModesInstallsClientAndWritesToken()
        {
            // The card is off and an unrelated app is installed, so the test can see
            // initialization turn the card on and leave only the client.
            camera.SdCard = "off";
            camera.AddApp("viewer", "1.0", true);
            var device = await CheckedDevice();

            Assert.Equal(InitializeDeviceResult.OK, await service.InitializeDevice(device));

            Assert.Equal(("1", "on", true), (camera.Settings["ext_ramextend"], camera.SdCard, camera.ExtAppMode));
            // Assert.Single also proves the unrelated viewer app was removed.
            var client = Assert.Single(camera.Apps);
            Assert.Equal((service.CLIENT_APP_NAME, "1.3.0", true), (client.Name, client.Version, client.Running));
            // The app data is a JSON object holding the device token issued during initialization.
            Assert.Equal("{\"token\":\"" + device.ServerInfo.DeviceToken + "\"}", client.Data);
            Assert.Equal("12345", camera.Password);
        }

        [Fact]
        public async Task InstallUpdatesClientInPlace()
        {
            var client = camera.AddApp(service.CLIENT_APP_NAME, "1.2.0", false);
            var device = await CheckedDevice();
            var package = Path.Combine(Path.GetTempPath(), "ipro-client.ext");
            // The package names a version and the client's app name; the asserts below show the
            // camera applies it to the existing app.
            File.WriteAllText(package, "client package 1.4.0\nname=" + service.CLIENT_APP_NAME);

            Assert.True(await service.InstallEvvoniaApplication(device, package));

            // Assert.Same shows the existing app object was updated, not replaced, so its install
            // id, and with it the index in DeviceInfo, stays the same.
            Assert.Same(client, Assert.Single(camera.Apps));
            Assert.Equal(("1.4.0", true), (client.Version, client.Running));
            Assert.Equal(client.InstallId, device.DeviceInfo.EvvoniaClientIndex);
        }

        [Fact]
        public async Task FirmwareUpgradeFollowsArchitectureRule()
        {
            // s2 on 2.40 takes only versions below 2.50: the default 2.50 is refused
            camera.Architecture = "s2";
            // UpgradeSystemFirmware reports true even when the rule refuses the version, and
            // Firmware staying null shows nothing was uploaded.
            Assert.True(await service.UpgradeSystemFirmware(await CheckedDevice()));
            Assert.Null(camera.Firmware);

            camera.Architecture = "s3l";
            // The architecture changed, so a fresh check is needed for DeviceInfo to carry it
            // before the second upgrade.
            var device = await CheckedDevice();
            // still restarting when the service, two minutes after the upload, waits for it
            camera.RebootMilliseconds = 125000;
            // The reboot lasts 5 s longer than the service's two-minute wait, so passing shows the
            // service keeps trying instead of failing at its first look.
            Assert.True(await service.UpgradeSystemFirmware(device));
            Assert.Equal("2.50", device.DeviceInfo.FirmwareVersion.ToString());
        }

        [Fact]
        public async Task NetworkFixedThenDhcp()
        {
            var device = await CheckedDevice();

            Assert.True(await service.SetIPAddress(device, IPAddress.Parse(camera.Address), IPAddress.Parse("255.255.0.0"),
                IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.53"), null));
            // The camera stores the mask and DNS one octet per key: netmask2 is the mask's second
            // octet, 255, and pri_server4 the primary DNS's last octet, 53.
            Assert.Equal(("0", "255", "53", "manual"), (camera.Network["dhcp"], camera.Network["netmask2"], camera.Network["pri_server4"], camera.Network["dns"]));
            // The address is unchanged here, and the new mask is written into DeviceInfo by
            // SetIPAddress itself.
            Assert.Equal(camera.Address, device.IPAddress);
            Assert.Equal("255.255.0.0", device.DeviceInfo.SubnetMask);

            // SetDHCPEnable takes no addresses; both camera keys flip back and DeviceInfo records
            // DHCP.
            Assert.True(await service.SetDHCPEnable(device));
            Assert.Equal(("1", "auto"), (camera.Network["dhcp"], camera.Network["dns"]));
            Assert.Equal(BootProto.DHCP, device.DeviceInfo.BootProtoValue);
        }

        [Fact]
        public async Task SdCardFormatEndsOkOrFails()
        {
            var device = await CheckedDevice();

            Assert.Equal(InitializeDeviceResult.OK, await service.FormatSDCard(device));
            // After the format, the remaining size equals the total size reported by the check, so
            // the format also refreshes DeviceInfo.
            Assert.Equal(30000, ((IProDeviceSetting)device.DeviceInfo).SDCardRemainSize);

            // Device and service are reused and only the card fault differs, so the failure comes
            // from the format step alone.
            camera.SdCardFaulty = true;
            Assert.Equal(InitializeDeviceResult.FailedToFormatSDCard, await service.FormatSDCard(device));
        }

        [Fact]
        public async Task FactoryResetStopsAndRemovesClientFirst()
        {
            var client = camera.AddApp(service.CLIENT_APP_NAME, "1.0.0", true);
            var device = await CheckedDevice();
            Assert.Equal(client.InstallId, device.DeviceInfo.EvvoniaClientIndex);

            Assert.True(await service.ResetFactoryDefault(device, false));

            Assert.Empty(camera.Apps);
            Assert.Null(camera.Password);
            // stop > 0 also needs the boot entry before it; a missing remove entry gives IndexOf
            // -1, which fails both comparisons, so the order is fixed as stop, remove, initialize.
            var stop = camera.Log.IndexOf("stop " + client.Name);
            Assert.True(stop > 0 && stop < camera.Log.IndexOf("remove " + client.Name));
            Assert.True(camera.Log.IndexOf("remove " + client.Name) < camera.Log.IndexOf("initialize"));
        }

        [Fact]
        public async Task ServerReportIsTheCameraLog()
        {
            var device = await CheckedDevice();
            // The service writes a tgz next to this path with the extension changed, which is
            // where the test opens it.
            var path = Path.Combine(Path.GetTempPath(), "ipro-report.txt");

            Assert.True(await service.GetServerReport(device, path));

            // Only the gzip layer is undone and the tar is read as text; a tar starts with its
            // first entry's name, so system.log must come first.
            using (var archive = new GZipStream(File.OpenRead(Path.ChangeExtension(path, "tgz")), CompressionMode.Decompress))
            using (var reader = new StreamReader(archive))
            {
                var tar = reader.ReadToEnd();
                Assert.StartsWith("system.log", tar);
                Assert.Contains("boot " + camera.Model + " " + camera.Serial, tar);
            }
        }

        [Fact]
        public async Task DiscoveryFindsCamera()
        {
            // Asking one known address works without the test network, and the model name comes
            // back bare, without the prefix the network scan adds below.
            var found = await service.DiscoverDeviceWithAddress(camera.Address);
            Assert.Equal((camera.Serial, camera.Model, camera.Address), (found.Serial, found.ModelName, found.IPAddress));

            if (Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") != "1")
            {
                return;
            }
            // The predicate lets other devices on the network appear while requiring exactly one
            // answer for this serial.
            var device = Assert.Single(await service.DiscoverDevices(), d => d.Serial == camera.Serial);
            Assert.Equal((camera.Address, "IPRO " + camera.Model), (device.IPAddress, device.ModelName));

            // A scan time that is not whole seconds still ends at 100 percent.
            var scanner = DiscoverServiceFactory.Factory(DeviceVendor.IPRO);
            var progress = new List<int>();
            scanner.ProgressUpdate += (s, p) => progress.Add(p);
            await scanner.Discover(1500);
            // The expected 66 matches the first whole second, 1000 of 1500 ms, truncated, and the
            // final report is always 100.
            Assert.Equal(new[] { 66, 100 }, progress);
        }
    }
}
