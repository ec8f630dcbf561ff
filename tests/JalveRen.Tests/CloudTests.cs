/*
 * Checks the cloud-facing services against the cloud held by the class's CloudHosts fixture: model
 * lookup, device credentials by scope, registration, subscriptions, user and installer lists,
 * plugins and firmware packages. Several tests change shared state. The global AppConfig scopes
 * are swapped and restored by WithScopes. Private static model caches are cleared by reflection.
 * The cloud's lists are edited directly, and some tests add to them and remove again. Download
 * tests prove caching by backdating a file's write time and then checking it is unchanged after a
 * second request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JalveRen.Configures;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Utils;
using StandIns;
using Xunit;

namespace JalveRen.Tests
{
    public class CloudTests : IClassFixture<CloudHosts>
    {
        /// <summary>
        /// The cloud's device, user, installer and firmware lists, which tests read and edit
        /// directly to set up cases and to check what the services wrote.
        /// </summary>
        private readonly CloudStandIn cloud;

        public CloudTests(CloudHosts hosts)
        {
            cloud = hosts.Cloud;
        }

        /// <summary>
        /// Runs body with AppConfig.Instance.Scopes set to exactly the given scopes, or none if
        /// empty, and restores the saved list in finally even when body throws. ToList takes a copy
        /// because the live list is cleared next.
        /// </summary>
        private static async Task WithScopes(Func<Task> body, params Scope[] scopes)
        {
            var saved = AppConfig.Instance.Scopes.ToList();
            AppConfig.Instance.Scopes.Clear();
            AppConfig.Instance.Scopes.AddRange(scopes);
            try
            {
                await body();
            }
            finally
            {
                AppConfig.Instance.Scopes.Clear();
                AppConfig.Instance.Scopes.AddRange(saved);
            }
        }

        /// <summary>
        /// Builds a Vivotek device from the key='value' text that VivotekDeviceSetting.From parses,
        /// with CRLF between lines. The firmware argument goes into the version string and modelId
        /// into Model.ID, which the firmware lookups use.
        /// </summary>
        private static Device Vivotek(string firmware, string modelId = "vvtk-FD9389-EHV-v2")
        {
            var setting = new VivotekDeviceSetting();
            setting.From($"system_info_modelname='FD9389-EHV-v2'\r\nsystem_info_firmwareversion='FD9389-EHV-v2-VVTK-{firmware}'\r\n");
            return new Device { Serial = "0002D1000001", DeviceInfo = setting, Model = new Model { ID = modelId } };
        }

        [Fact]
        public async Task ModelLookupByProductNumberAndDescription()
        {
            // The model is found by its ID, then by the second half of a combined description,
            // then by product number alone.
            Assert.Equal("canon-VB-S32D", (await DeviceModelService.GetModel("canon-VB-S32D")).ID);
            // The second part of "Canon VB-S32D/VB-S32VE" gets the vendor prefix.
            Assert.Equal("canon-VB-S32D", (await DeviceModelService.GetModel("Canon VB-S32VE")).ID);
            // "M3085-V" carries no vendor prefix yet still resolves to the AXIS entry.
            Assert.Equal("AXIS M3085-V", (await DeviceModelService.GetModel("M3085-V")).ID);
            // An unknown name gives the shared Model.UNKNOWN instance itself, not null or a new
            // object.
            Assert.Same(Model.UNKNOWN, await DeviceModelService.GetModel("AXIS Q9999"));
        }

        [Fact]
        public async Task ModelCatalogueLoadedOnceOnConcurrentFirstUse()
        {
            // Nothing loaded yet, as at start-up.
            foreach (var name in new[] { "Models", "IdModelMap", "DescriptionModelMap" })
            {
                // GetField returns null if a field is renamed, so this line would throw rather
                // than skip the clear. Each store must have a public Clear.
                var store = typeof(DeviceModelService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                store.GetType().GetMethod("Clear").Invoke(store, null);
            }
            // Both calls start together on empty caches. A duplicate ID afterwards would mean both
            // loaded the catalogue and appended it.
            await Task.WhenAll(DeviceModelService.GetAllModel(), DeviceModelService.GetModel("M3085-V"));
            var ids = (await DeviceModelService.GetAllModel()).Select(m => m.ID).ToList();
            Assert.Equal(ids.Distinct(), ids);
        }

        [Fact]
        public async Task CredentialByScope()
        {
            var available = await EvvoniaService.GetDeviceInformation("AXIS M3085-V", "ACCC8E000001");
            // Under the default scopes a registered, activated camera gets permission, its device
            // ID and the token the cloud holds.
            Assert.True(available.Permission && available.IsActivated);
            Assert.Equal("dev-axis-0001", available.DeviceID);
            Assert.Equal(cloud.Devices[0].DeviceToken, available.DeviceToken);

            var notFound = await EvvoniaService.GetDeviceInformation("AXIS M3085-V", "ACCC8E009999");
            // An unknown serial is neither permitted nor registered.
            Assert.False(notFound.Permission || notFound.SerialRegisterd);

            // Registered by another agency: the Agency endpoint refuses, the Use endpoint answers
            // only to the owning user.
            cloud.Devices.Add(new CloudStandIn.CloudDevice { Serial = "ACCC8E000002", ModelId = "AXIS M3085-V", DeviceId = "dev-x2", DeviceToken = "t2", Agency = "Other Agency", Owner = "U0001" });
            // The two added devices differ only in owner. U0001's gets an answer under the default
            // scopes and U9001's does not.
            cloud.Devices.Add(new CloudStandIn.CloudDevice { Serial = "ACCC8E000003", ModelId = "AXIS M3085-V", DeviceId = "dev-x3", DeviceToken = "t3", Agency = "Other Agency", Owner = "U9001" });
            Assert.Equal("dev-x2", (await EvvoniaService.GetDeviceInformation("AXIS M3085-V", "ACCC8E000002")).DeviceID);
            Assert.False((await EvvoniaService.GetDeviceInformation("AXIS M3085-V", "ACCC8E000003")).Permission);
            // With only the Agency scope, the other agency's camera is refused even though U0001
            // was answered before.
            await WithScopes(async () =>
                Assert.False((await EvvoniaService.GetDeviceInformation("AXIS M3085-V", "ACCC8E000002")).Permission), Scope.Agency);
            // With no scopes at all, even the agency's own activated camera is refused.
            await WithScopes(async () =>
                Assert.False((await EvvoniaService.GetDeviceInformation("AXIS M3085-V", "ACCC8E000001")).Permission));
        }

        [Fact]
        public async Task RegistSerialsThenRegistered()
        {
            Assert.False((await EvvoniaService.GetDeviceInformation("canon-VB-S32D", "CN0000000100")).SerialRegisterd);

            // Both serials are registered in a single call.
            Assert.True(await EvvoniaService.RegistSerials("canon-VB-S32D", new List<string> { "CN0000000100", "CN0000000101" }));

            var registered = await EvvoniaService.GetDeviceInformation("canon-VB-S32D", "CN0000000101");
            Assert.True(registered.SerialRegisterd);
            // Registration assigns a device ID with the "dev-" prefix but leaves the device
            // unactivated.
            Assert.StartsWith("dev-", registered.DeviceID);
            // The token comes with activation.
            Assert.False(registered.IsActivated);
            // A model the cloud does not know makes the whole registration fail.
            Assert.False(await EvvoniaService.RegistSerials("canon-VB-S99", new List<string> { "CN0000000102" }));
        }

        [Fact]
        public async Task SubscriptionChoicesAndAgencyScope()
        {
            // Under the default scopes the device's plans are IDs 1 and 2 in that order, and the
            // second group is named Branch.
            Assert.Equal(new[] { 1, 2 }, (await EvvoniaService.GetCVRPlans("dev-canon-0001")).Select(x => x.ID));
            Assert.Equal("Branch", (await EvvoniaService.GetDeviceGroups())[1].Name);

            // Without the Agency scope nothing is asked and nothing changes.
            await WithScopes(async () =>
            {
                Assert.Null(await EvvoniaService.GetCVRPlans("dev-canon-0001"));
                Assert.Null(await EvvoniaService.GetDeviceGroups());
                Assert.Null(await EvvoniaService.GetContractUsers());
                Assert.Null(await EvvoniaService.GetAllInstallers());
                Assert.Null(await EvvoniaService.ActivateDevice("dev-canon-0001", "U0002"));
                Assert.False(await EvvoniaService.CreateSubscription("dev-canon-0001", 1, DateTime.Today));
                Assert.False(await EvvoniaService.RegistDeviceToGroup("dev-canon-0001", 1));
                Assert.False(await EvvoniaService.RegistInstaller("dev-canon-0001", "U0002", "I0001"));
            }, Scope.Use);
            // The cloud record must be untouched, with no subscription, no group, owner still
            // U0001 and no installer, so none of the refused calls reached the cloud.
            var device = cloud.Devices.Single(d => d.DeviceId == "dev-canon-0001");
            Assert.Equal((0, (int?)null, "U0001", (string)null), (device.Subscriptions.Count, device.GroupId, device.Owner, device.Installer));
        }

        [Fact]
        public async Task UsersAndInstallersArePagedAndCapped()
        {
            // Adds 30050 users of the same agency, more than the 30000 the list is capped at, and
            // 150 extra installers so that both lists need several pages.
            var users = Enumerable.Range(0, 30050).Select(i => new CloudStandIn.CloudUser { UserNumber = "G" + i, Agency = "Jalve Agency" });
            cloud.Users.AddRange(users);
            cloud.Installers.AddRange(Enumerable.Range(0, 150).Select(i => new CloudStandIn.CloudUser { UserNumber = "J" + i }));
            try
            {
                var contract = await EvvoniaService.GetContractUsers();
                Assert.Equal(30000, contract.Count);
                // The existing users U0001 and U0002 come first, followed by the added ones in
                // order from G0.
                Assert.Equal(new[] { "U0001", "U0002", "G0" }, contract.Take(3).Select(x => x.Number));
                // The 150 added installers plus the one already in the cloud give 151 distinct
                // numbers, so paging neither repeats nor skips an installer.
                Assert.Equal(151, (await EvvoniaService.GetAllInstallers()).Select(x => x.Number).Distinct().Count());
            }
            finally
            {
                // Added users and installers are removed by prefix so the other tests of this
                // class see the original lists.
                cloud.Users.RemoveAll(x => x.UserNumber.StartsWith("G"));
                cloud.Installers.RemoveAll(x => x.UserNumber.StartsWith("J"));
            }
        }

        [Fact]
        public async Task PluginsNewestFirstAndHashChecked()
        {
            var plugins = await Plugin.Manager.GetAvailablePluginsAsync("AXIS M3085-V", PluginId.PeopleCounter);
            // Versions sort numerically, so 1.10.0 comes before 1.9.1 where a string sort would
            // put it after.
            Assert.Equal(new[] { "1.10.0", "1.9.1", "1.2.0" }, plugins.Select(x => x.Version.ToString()));

            // A hash that does not match the downloaded file gives null instead of a path.
            Assert.Null(await Plugin.Manager.GetFilePathAsync(new Plugin { File = plugins[1].File, HashCode = "0123456789abcdef0123456789abcdef" }));
            var path = await Plugin.Manager.GetFilePathAsync(plugins[0]);
            Assert.StartsWith("plugin 1 1.10.0 for AXIS M3085-V\n", File.ReadAllText(path));
            // a file is downloaded once
            File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1));
            Assert.Equal(path, await Plugin.Manager.GetFilePathAsync(plugins[0]));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(path));
        }

        [Fact]
        public async Task ClientPackageDownloadedAndChecked()
        {
            var device = Vivotek("0100a");
            // two cameras initialized at once download the same package
            var paths = await Task.WhenAll(FwManager.GetInstance().GetFwPath(device), FwManager.GetInstance().GetFwPath(device));
            Assert.All(paths, path => Assert.StartsWith("client package 1.3.0 (release) for vvtk-FD9389-EHV-v2\n", File.ReadAllText(path)));
            // and a later one gets the same file, not written again
            File.SetLastWriteTimeUtc(paths[0], new DateTime(2020, 1, 1));
            Assert.Equal(paths[0], await FwManager.GetInstance().GetFwPath(device));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(paths[0]));
            // The LH package is found under its own version folder, 2.0.1.
            Assert.EndsWith("2.0.1/evvonia-client-lh.pkg", await FwManager.GetInstance().GetFwPathLH(device));
            Assert.Equal("1.3.0", await FwManager.GetInstance().GetLatestFWVersion("canon-VB-S32D"));

            // A model with no package gives null, as does asking for an LH package for a Canon
            // model.
            Assert.Null(await FwManager.GetInstance().GetFwPath(Vivotek("0100a", "vvtk-IT9389-H")));
            Assert.Null(await FwManager.GetInstance().GetFwPathLH(new Device { Model = new Model { ID = "canon-VB-S32D" } }));
            // After the cloud's hash for 1.3.0 changes, the same request gives null, so the file
            // already on disk is checked against the hash the cloud reports now.
            cloud.Firmwares.Single(x => x.Version == "1.3.0" && x.ModelId == device.Model.ID).Hash = "0123456789abcdef0123456789abcdef";
            Assert.Null(await FwManager.GetInstance().GetFwPath(device));
        }

        [Fact]
        public async Task FailedFirmwareDownloadLeavesNoFile()
        {
            var path = Path.Combine(Path.GetTempPath(), "jalveren-test-" + Guid.NewGuid().ToString("N"));
            // The download is expected to fail for this firmware, and no partial file may be left
            // at the target path.
            Assert.False(await new SystemFirmwareDownloadService().Download(path, "https://app.cloudvendor.example/manage/v1/system_firmwares/9/file"));
            Assert.False(File.Exists(path));
        }
    }
}
