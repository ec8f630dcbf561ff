using System;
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
    public class IProTests : IDisposable
    {
        private readonly IProCamera camera = new IProCamera();
        private readonly DeviceServiceBase service = DeviceServiceFactory.Factory(DeviceVendor.IPRO);

        public IProTests()
        {
            camera.Start();
        }

        public void Dispose()
        {
            camera.Dispose();
        }

        private async Task<Device> ReadDevice()
        {
            var device = new Device { Serial = camera.Serial, IPAddress = camera.Address };
            device.DeviceInfo = await service.GetDeviceSetting(device);
            return device;
        }

        [Fact]
        public async Task CameraInInitialStateGivesDefaultSetting()
        {
            camera.Password = null;
            var setting = (IProDeviceSetting)await ReadDevice().ContinueWith(t => t.Result.DeviceInfo);

            Assert.True(setting.Permission);
            Assert.False(setting.InitializedRootPassword);
            Assert.Null(setting.ProductNumber);
        }

        [Fact]
        public async Task NetworkFixedThenDhcp()
        {
            var device = await ReadDevice();

            Assert.True(await service.SetIPAddress(device, IPAddress.Parse(camera.Address), IPAddress.Parse("255.255.0.0"),
                IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.53"), null));
            Assert.Equal(("0", "255", "53", "manual"), (camera.Network["dhcp"], camera.Network["netmask2"], camera.Network["pri_server4"], camera.Network["dns"]));
            Assert.Equal(camera.Address, device.IPAddress);
            Assert.Equal("255.255.0.0", device.DeviceInfo.SubnetMask);

            Assert.True(await service.SetDHCPEnable(device));
            Assert.Equal(("1", "auto"), (camera.Network["dhcp"], camera.Network["dns"]));
            Assert.Equal(BootProto.DHCP, device.DeviceInfo.BootProtoValue);
        }

        [Fact]
        public async Task SdCardFormatEndsOkOrFails()
        {
            var device = await ReadDevice();

            Assert.Equal(InitializeDeviceResult.OK, await service.FormatSDCard(device));
            Assert.Equal(30000, ((IProDeviceSetting)device.DeviceInfo).SDCardRemainSize);

            camera.SdCardFaulty = true;
            Assert.Equal(InitializeDeviceResult.FailedToFormatSDCard, await service.FormatSDCard(device));
        }

        [Fact]
        public async Task FactoryResetStopsAndRemovesClientFirst()
        {
            var client = camera.AddApp(service.CLIENT_APP_NAME, "1.0.0", true);
            var device = await ReadDevice();
            Assert.Equal(client.InstallId, device.DeviceInfo.EvvoniaClientIndex);

            Assert.True(await service.ResetFactoryDefault(device, false));

            Assert.Empty(camera.Apps);
            Assert.Null(camera.Password);
            var stop = camera.Log.IndexOf("stop " + client.Name);
            Assert.True(stop > 0 && stop < camera.Log.IndexOf("remove " + client.Name));
            Assert.True(camera.Log.IndexOf("remove " + client.Name) < camera.Log.IndexOf("initialize"));
        }

        [Fact]
        public async Task ServerReportIsTheCameraLog()
        {
            var device = await ReadDevice();
            var path = Path.Combine(Path.GetTempPath(), "ipro-report.txt");

            Assert.True(await service.GetServerReport(device, path));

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
            var found = await service.DiscoverDeviceWithAddress(camera.Address);
            Assert.Equal((camera.Serial, camera.Model, camera.Address), (found.Serial, found.ModelName, found.IPAddress));

            if (Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") != "1")
            {
                return;
            }
            var device = Assert.Single(await service.DiscoverDevices(), d => d.Serial == camera.Serial);
            Assert.Equal((camera.Address, "IPRO " + camera.Model), (device.IPAddress, device.ModelName));
        }
    }
}
