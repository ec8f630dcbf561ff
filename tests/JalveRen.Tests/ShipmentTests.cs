/*
 * Runs the shipment service and the file-driven IP setting service end to end against test cameras
 * found by SSDP, then checks the cameras' parameters, the cloud records and the CSV worklogs. Each
 * instance points the worklog singleton at its own temporary folder, created in the constructor
 * and deleted in Dispose, so worklog files never mix between tests. The network tests return early
 * unless JALVEREN_TEST_NET is 1; the malformed-file test only parses and always runs. The services
 * finish asynchronously, so tests poll with Until, stop the service, and only then assert.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Utils.Worklog;
using StandIns;
using Xunit;

namespace JalveRen.Tests
{
    /// <summary>
    /// Shipment and IP setting from a file, through the services, with AXIS cameras found by SSDP
    /// in the test network.
    /// </summary>
    public class ShipmentTests : IDisposable
    {
        private const string Serial1 = "ACCC8E000002";
        private const string Serial2 = "ACCC8E000003";
        /// <summary>
        /// The parameter where the camera keeps its current address; reading it after a run shows
        /// which address was written.
        /// </summary>
        private const string NetworkAddress = "root.Network.eth0.IPAddress";

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every test instance gets a
        /// distinct folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "jr-shipment-" + Guid.NewGuid().ToString("N"));

        public ShipmentTests()
        {
            Directory.CreateDirectory(folder);
            // WorklogManager is a singleton, so this redirects all of the process's worklog output
            // while the test runs.
            WorklogManager.GetInstance().Folder = folder;
        }

        public void Dispose()
        {
            // The recursive delete also removes the worklog files written during the test.
            Directory.Delete(folder, true);
        }

        private static bool InTestNetwork => Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") == "1";

        /// <summary>A camera with its own address and serial, answering SSDP searches in the test network.</summary>
        private static AxisCamera Camera(string address, string serial)
        {
            // ssdpInterface is the interface the camera answers searches on, the same one the
            // range test selects.
            var camera = new AxisCamera(address, ssdpInterface: "192.0.2.2");
            // Each camera gets its own serial, so cloud records and worklog lines can be told
            // apart.
            camera.Parameters["root.Properties.System.SerialNumber"] = serial;
            camera.Start();
            return camera;
        }

        private string WriteFile(params string[] lines)
        {
            // Every call rewrites the same ip.csv in the test folder.
            var path = Path.Combine(folder, "ip.csv");
            File.WriteAllLines(path, lines);
            return path;
        }

        private string[] Worklog(WorklogManager.FormatSelect format)
        {
            // The file name is the enum member's name plus .csv; a missing file reads as no lines,
            // so Assert.Single fails on the count instead of throwing.
            var path = Path.Combine(folder, format + ".csv");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static async Task Until(Func<bool> done, int seconds)
        {
            // Polls every 100 ms, so seconds times 10 bounds the loop: 40 gives at most 400 polls,
            // about 40 s.
            for (var i = 0; i < seconds * 10 && !done(); i++)
            {
                await Task.Delay(100);
            }
            // The last check fails the test if the condition never held, and it still passes when
            // the condition turned true during the final delay.
            Assert.True(done());
        }

        /// <summary>Counts every discovery answer the shipment receives, repeated ones included.</summary>
        private class CountingShipment : AsyncShipmentService
        {
            /// <summary>
            /// A public field, so Interlocked can take it by ref and the test can read it.
            /// </summary>
            public int Announcements;

            protected override Task<Device> DeviceDiscoveredProcess(IDiscoveredDevice discovered)
            {
                // Discovery answers can arrive on several threads at once, so the count is raised
                // atomically.
                Interlocked.Increment(ref Announcements);
                return base.DeviceDiscoveredProcess(discovered);
            }
        }

        [Fact]
        public async Task ShipmentInitializesEachCameraOnceAndCountsOnlySuccesses()
        {
            if (!InTestNetwork)
            {
                return;
            }
            using (var hosts = new CloudHosts())
            using (var camera = Camera("127.0.0.11", Serial1))
            using (var refused = Camera("127.0.0.31", Serial2))
            {
                // Another agency holds the second serial, so its registration and initialization fail.
                hosts.Cloud.Devices.Add(new CloudStandIn.CloudDevice { Serial = Serial2, ModelId = "AXIS M3085-V", DeviceId = "dev-other", Agency = "Other Agency" });
                var shipment = new CountingShipment();
                // Start reports whether the service started; the completed count is then polled,
                // because it rises only after a camera finishes.
                Assert.True(shipment.Start());
                await Until(() => shipment.CompletedNumberProperty == 1, 40);

                // The first serial is now recorded under the program's own agency.
                Assert.Contains(hosts.Cloud.Devices, d => d.Serial == Serial1 && d.Agency == "Jalve Agency");
                // The client app has been installed and is running on the accepted camera.
                Assert.Contains(camera.Apps, a => a.Name == "safiecam" && a.Status == "Running");
                // The LED is flashed just after the count.
                await Until(() => camera.Led != null, 10);

                // Discovery restarts every 30 s and finds both cameras again; neither is initialized twice.
                await Until(() => shipment.Announcements >= 4, 40);
                // Stopping before the final asserts means no late discovery can change the count,
                // uploads or worklog.
                await shipment.Stop();
                Assert.Equal(1, shipment.CompletedNumberProperty);
                // One upload, one Kitting line and an unchanged count show that finding the
                // accepted camera again did nothing; the refused camera got no upload and no LED.
                Assert.Single(camera.UploadedFiles);
                Assert.Empty(refused.UploadedFiles);
                Assert.Null(refused.Led);
                Assert.Contains("," + Serial1 + ",AXIS M3085-V,127.0.0.11,", Assert.Single(Worklog(WorklogManager.FormatSelect.Kitting)));
            }
        }

        [Fact]
        public async Task RangeModeGivesTheRangeAddressesUntilUsedUp()
        {
            if (!InTestNetwork)
            {
                return;
            }
            using (new CloudHosts())
            using (var camera1 = Camera("127.0.0.11", Serial1))
            using (var camera2 = Camera("127.0.0.31", Serial2))
            {
                // After the version and mode lines, the range line gives start and end addresses,
                // then the mask, the gateway and two more addresses; the end is included, so the
                // range holds exactly two addresses, one for each camera.
                var service = AsyncIPSettingServiceFactory.Factory(WriteFile("version,1", "mode,range",
                    "192.0.2.50,192.0.2.51,255.255.255.0,192.0.2.1,192.0.2.1,0.0.0.0"));
                // Before Start the service is not finished.
                Assert.False(service.IsFinished());
                // Range mode needs the interface the page asks for; the cameras answer on the test network.
                Assert.True(service.IsNetIfInfoNeeded);
                service.NetIfService = new NetworkInterfaceService();
                Assert.True(service.NetIfService.DiscoverInterface());
                // The interface is chosen by its address, which must match the one the cameras
                // answer SSDP on.
                service.NetIfService.SelectedInterface = service.NetIfService.InterfaceList.Single(i => i.IPAddress.ToString() == "192.0.2.2");
                Assert.True(service.Start());
                // IsFinished is passed as a method group and becomes true once the range is used
                // up.
                await Until(service.IsFinished, 30);
                await service.Stop();

                // The two cameras hold the two addresses of the range, one each.
                Assert.Equal(new[] { "192.0.2.50", "192.0.2.51" }, new[] { camera1, camera2 }.Select(c => c.Parameters[NetworkAddress]).OrderBy(a => a));
                foreach (var camera in new[] { camera1, camera2 })
                {
                    var serial = camera.Parameters["root.Properties.System.SerialNumber"];
                    // The fixed-address label, mask and gateway in each line show the range's
                    // values were logged per camera.
                    Assert.Single(Worklog(WorklogManager.FormatSelect.IPSetting),
                        l => l.Contains("," + serial + ",AXIS M3085-V," + camera.Parameters[NetworkAddress] + ",固定IP,255.255.255.0,192.0.2.1,"));
                }
                Assert.Equal(2, service.CompletedNumberProperty);
            }
        }

        [Fact]
        public async Task ListWithSerialSetsOnlyTheListedCamera()
        {
            if (!InTestNetwork)
            {
                return;
            }
            using (new CloudHosts())
            using (var listed = Camera("127.0.0.11", Serial1))
            using (var other = Camera("127.0.0.31", Serial2))
            {
                // In list mode the first field is the serial, so only the camera with that serial
                // is changed.
                var service = AsyncIPSettingServiceFactory.Factory(WriteFile("version,1", "mode,list",
                    Serial1 + ",192.0.2.60,255.255.255.0,192.0.2.1,192.0.2.1,0.0.0.0"));
                // List mode with serials needs no interface selection.
                Assert.False(service.IsNetIfInfoNeeded);
                Assert.True(service.Start());
                await Until(service.IsFinished, 30);
                await service.Stop();

                Assert.Equal("192.0.2.60", listed.Parameters[NetworkAddress]);
                // The unlisted camera keeps the address it started with.
                Assert.Equal("127.0.0.31", other.Parameters[NetworkAddress]);
                Assert.Contains("," + Serial1 + ",AXIS M3085-V,192.0.2.60,", Assert.Single(Worklog(WorklogManager.FormatSelect.IPSetting)));
            }
        }

        [Fact]
        public void MalformedFileGivesNullAndNamesTheLine()
        {
            // Five fields, one fewer than the serial lines in the list test above.
            const string line = "192.0.2.50,255.255.255.0,192.0.2.1,192.0.2.1,0.0.0.0";

            // Only version 1 is accepted; the factory returns null and leaves the reason in the
            // static ErrorString.
            Assert.Null(AsyncIPSettingServiceFactory.Factory(WriteFile("version,2", "mode,list", line)));
            Assert.Contains("バージョン情報は1", AsyncIPSettingServiceFactory.ErrorString);

            // The fourth line has four fields, and the message starts with its line number,
            // counted from 1 with the header lines included.
            Assert.Null(AsyncIPSettingServiceFactory.Factory(WriteFile("version,1", "mode,list", line, "192.0.2.51,255.255.255.0,192.0.2.1,192.0.2.1")));
            Assert.StartsWith("4行目のパラメータ数が不正です", AsyncIPSettingServiceFactory.ErrorString);

            // The fifth line repeats the first data line's address, and the error names that
            // address.
            Assert.Null(AsyncIPSettingServiceFactory.Factory(WriteFile("version,1", "mode,list", line, "192.0.2.51,255.255.255.0,192.0.2.1,192.0.2.1,0.0.0.0", line)));
            Assert.StartsWith("5行目にIPアドレスの重複を検出しました : 192.0.2.50", AsyncIPSettingServiceFactory.ErrorString);
        }
    }
}
