/*
 * Runs the Canon device service made by the vendor factory against a CanonCamera started for each
 * test, with the CloudHosts fixture supplying the cloud side. xUnit builds a new instance per
 * test, so each test gets a fresh camera, service and Device, and the constructor and Dispose
 * bracket the camera's lifetime. Tests first read settings with CheckDeviceInfo or
 * GetDeviceSetting, then call the methods that change the camera. Results are checked both through
 * the service and directly in the camera's Parameters, Password and Token.
 */
using System;
using System.Collections.Concurrent;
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
    /// <summary>
    /// IClassFixture gives one CloudHosts to all tests of this class, while IDisposable makes xUnit
    /// call Dispose after each test.
    /// </summary>
    public class CanonTests : IClassFixture<CloudHosts>, IDisposable
    {
        private const string IP = "127.0.0.12";
        private readonly CanonCamera camera = new CanonCamera();
        private readonly DeviceServiceBase service = DeviceServiceFactory.Factory(DeviceVendor.CANON);
        // as discovery gives it
        private readonly Device device = new Device { IPAddress = IP, ModelName = "Canon VB-S32D", Serial = "CN0000000001" };

        /// <summary>
        /// Device token the cloud holds for serial CN0000000001. Single throws unless exactly one
        /// cloud device has that serial, so the fixture must provide it. The service is expected to
        /// copy this token into ServerInfo and onto the camera.
        /// </summary>
        private readonly string token;

        public CanonTests(CloudHosts hosts)
        {
            token = hosts.Cloud.Devices.Single(d => d.Serial == "CN0000000001").DeviceToken;
            // The camera is started before any test body runs and stopped in Dispose, so state
            // such as a changed password never carries over to another test.
            camera.Start();
        }

        public void Dispose()
        {
            camera.Dispose();
        }

        /// <summary>
        /// Only the value "1" counts. If the variable is unset or has any other value, the
        /// discovery test returns at once and passes without checking anything.
        /// </summary>
        private static bool InTestNetwork => Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") == "1";

        [Fact]
        public async Task DiscoveryListsTheCameraAndKeepsItToItsInterface()
        {
            if (!InTestNetwork)
            {
                return;
            }
            using (var other = new CanonCamera("192.0.2.2"))
            {
                other.Start();

                // Single fails if the address answers zero or several times. Both cameras report
                // the same serial and model, so only the address tells them apart.
                var found = (await service.DiscoverDevices()).Single(d => d.IPAddress == "192.0.2.2");
                Assert.Equal("CN0000000001", found.Serial);
                Assert.Equal("Canon VB-S32D", found.ModelName);

                // by address: read from the camera when its model's password opens it, else from a discovery
                Assert.Equal("CN0000000001", (await service.DiscoverDeviceWithAddress(IP, "VB-S32D")).Serial);
                Assert.Equal("CN0000000001", (await service.DiscoverDeviceWithAddress("192.0.2.2")).Serial);

                // each answer is tied to the interface that heard it; a selected interface keeps only its own
                var netIf = new NetworkInterfaceService();
                Assert.True(netIf.DiscoverInterface());
                var discover = DiscoverServiceFactory.Factory(DeviceVendor.CANON, netIf);
                // The update handlers may be raised from other threads, so answers go into a
                // concurrent queue.
                var heard = new ConcurrentQueue<IDiscoveredDevice>();
                discover.DiscoverUpdate += (s, d) => heard.Enqueue(d);
                // a browse time that is not whole seconds still ends at 100 percent
                var progress = new List<int>();
                discover.ProgressUpdate += (s, p) => progress.Add(p);
                await discover.Discover(1500);
                // With 1500 ms exactly two reports are expected: 66, which is 1000 × 100 / 1500
                // rounded down, and then 100.
                Assert.Equal(new[] { 66, 100 }, progress);
                var devices = new List<Device>();
                foreach (var d in heard)
                {
                    devices.Add(await service.CreateDeviceFromIDiscoveredDevice(d));
                }
                // Answers that cannot be turned into a device come back as null and are dropped
                // before the checks.
                devices = devices.Where(d => d != null).ToList();
                Assert.Contains(devices, d => d.Dest == "192.0.2.1");
                Assert.Contains(devices, d => d.Dest == "192.0.2.2");
                netIf.SelectedInterface = netIf.InterfaceList.Single(i => i.IPAddress.ToString() == "192.0.2.1");
                Assert.All(devices, d => Assert.Equal(d.Dest == "192.0.2.1", netIf.IsBelongNetwork(d)));
            }
        }

        [Fact]
        public async Task AnnouncementWithoutSerialIsReadAtTheLinkLocalAddress()
        {
            // no IPv4 address and no serial: the camera is asked at its link-local address (here the stand-in's)
            var found = await service.CreateDeviceFromIDiscoveredDevice(new CanonDiscoveredDevice("canon-CN0000000001.local", "", IP, "0.0.0.0"));
            // The serial is read from the camera itself, and the device takes the address the
            // camera answered at.
            Assert.Equal("CN0000000001", found.Serial);
            Assert.Equal(IP, found.IPAddress);
        }

        [Fact]
        public async Task CheckCameraReadsSettingsModelAndCloudData()
        {
            // CheckDeviceInfo fills DeviceInfo with a CanonDeviceSetting, sets Model and copies
            // the cloud's token into ServerInfo. The cast below throws if another setting type is
            // stored.
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            var setting = (CanonDeviceSetting)device.DeviceInfo;
            // FirmwareVersion prints with a "Ver. " prefix but still exposes its numeric parts,
            // here Minor 2 of 1.2.0.
            Assert.Equal("Ver. 1.2.0", setting.FirmwareVersion.ToString());
            Assert.Equal(2, setting.FirmwareVersion.Minor);
            Assert.Equal("B1201", setting.BuildNumber);
            Assert.Equal(BootProto.DHCP, setting.BootProtoValue);
            Assert.Equal("255.255.255.0", setting.SubnetMask);
            Assert.Equal(IP, setting.IP);
            // The camera starts on its default password with the function off, the state
            // InitializeDevice begins from.
            Assert.False(setting.PasswordChanged);
            Assert.False(setting.IsEvvoniaFunctionEnabled);
            Assert.Equal("canon-VB-S32D", device.Model.ID);
            Assert.Equal(token, device.ServerInfo.DeviceToken);
        }

        [Fact]
        public async Task WrongPasswordIsUnauthorized()
        {
            camera.Password = "someone-else";
            // A refused login comes back as a setting with Permission false rather than as an
            // exception.
            Assert.False((await service.GetDeviceSetting(device)).Permission);

            // neither the camera nor the cloud lets in: a camera the cloud does not know
            camera.Parameters["ra12"] = device.Serial = "CN0000000099";
            Assert.Equal(CheckDeviceInfoResult.Unauthorized, await service.CheckDeviceInfo(device));
        }

        [Fact]
        public async Task InitializeInstallsFirmwareThenFunctionPasswordAndToken()
        {
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            var steps = new List<InitializeDeviceProgress>();
            // The callback records each reported step, and writing the token must be the last one.
            Assert.Equal(InitializeDeviceResult.OK, await service.InitializeDevice(device, callback: (d, p) => steps.Add(p)));
            // Afterwards the camera reports Ver. 1.3.0, the latest version the cloud lists for
            // canon-VB-S32D, and its "za03" parameter reads "1".
            Assert.Equal("Ver. 1.3.0", camera.Parameters["ra01"]);
            Assert.Equal("1", camera.Parameters["za03"]);
            // The new password is "!" followed by the first 31 characters of the device token, 32
            // characters in all. Substring throws if the token is shorter than 31.
            Assert.Equal("!" + token.Substring(0, 31), camera.Password);
            Assert.Equal(token, camera.Token);
            Assert.Equal(InitializeDeviceProgress.WritingToken, steps.Last());

            // on the latest firmware, with the function on, only the login and token are written again
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            // Reading the camera again shows the function now on, which is what lets the next
            // initialize skip the install.
            Assert.True(((CanonDeviceSetting)device.DeviceInfo).IsEvvoniaFunctionEnabled);
            Assert.Equal(InitializeDeviceResult.NoUpdate, await service.InitializeDevice(device));
        }

        [Fact]
        public async Task InstallFailsWhenTheFirmwareFileCannotBeRead()
        {
            // The install needs the setting that CheckDeviceInfo reads. The path is a fresh GUID
            // name under the temp folder, so no such file exists.
            Assert.Equal(CheckDeviceInfoResult.OK, await service.CheckDeviceInfo(device));
            // both uploads throw, the retry 30 s after the first
            Assert.False(await service.InstallEvvoniaApplication(device, Path.Combine(Path.GetTempPath(), "jr-missing-" + Guid.NewGuid().ToString("N"))));
        }

        [Fact]
        public async Task NetworkFixedThenDhcp()
        {
            // DeviceInfo is filled from the camera before the address change, as in the other
            // tests that change settings.
            device.DeviceInfo = await service.GetDeviceSetting(device);
            Assert.True(await service.SetIPAddress(device, IPAddress.Parse(IP), IPAddress.Parse("255.0.0.0"),
                IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.53"), null));
            // The values are read back from the camera rather than trusting the returned true. The
            // fixed address, mask, gateway and first DNS must all have been stored.
            var setting = await service.GetDeviceSetting(device);
            Assert.Equal(BootProto.FixedIP, setting.BootProtoValue);
            Assert.Equal("255.0.0.0", setting.SubnetMask);
            Assert.Equal("127.0.0.1", setting.DefaultGateway);
            Assert.Equal("127.0.0.53", setting.PrimaryDNS);

            Assert.True(await service.SetDHCPEnable(device));
            // SetDHCPEnable updates the DeviceInfo held in memory as well as the camera; the next
            // line checks the camera separately.
            Assert.Equal(BootProto.DHCP, device.DeviceInfo.BootProtoValue);
            Assert.Equal(BootProto.DHCP, (await service.GetDeviceSetting(device)).BootProtoValue);
        }

        [Fact]
        public async Task LicenseText()
        {
            // The result is not checked here; the call only prepares the device before the license
            // is read.
            await service.CheckDeviceInfo(device);
            Assert.Equal(camera.License, await service.GetLicenseString(device));
        }

        [Fact]
        public async Task PasswordChangeIsSentEncoded()
        {
            // Only the new password is passed. The camera stores it with a leading "!", the same
            // form the token-derived password takes.
            Assert.True(await service.ChangePassword(device, "NewPass-1234"));
            Assert.Equal("!NewPass-1234", camera.Password);
            // the default password no longer opens the camera
            Assert.False((await service.GetDeviceSetting(device)).Permission);
        }

        [Fact]
        public async Task FactoryResetThenTheAccountIsMadeAgain()
        {
            device.DeviceInfo = await service.GetDeviceSetting(device);
            // After the reset, the stored setting reports the password as unchanged and the camera
            // holds no password at all.
            Assert.True(await service.ResetFactoryDefault(device, true));
            Assert.False(device.DeviceInfo.PasswordChanged);
            Assert.Null(camera.Password);

            // a camera without account gets the admin account first
            Assert.True(await service.SetDHCPEnable(device));
            // The account made this way has the password "!Password", in the same "!" form.
            Assert.Equal("!Password", camera.Password);
        }

        [Fact]
        public async Task ServerReportIsTheMessageLog()
        {
            device.DeviceInfo = await service.GetDeviceSetting(device);
            // Enabling DHCP first gives the camera's message log an entry, which the report must
            // then contain.
            Assert.True(await service.SetDHCPEnable(device));
            // GetTempFileName creates an empty file, and the finally block deletes it even when an
            // assertion fails.
            var path = Path.GetTempFileName();
            try
            {
                Assert.True(await service.GetServerReport(device, path));
                Assert.Contains("netcam: na00=1", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
