/*
 * Tests the static DeviceListLogic helpers behind the device list page. They cover choosing
 * cameras for a job, filtering search results to the selected network interface, deciding whether
 * the subscription window confirmed a choice, and making the subscription calls. The first three
 * need only Device objects built by Camera. Subscribe goes to the cloud of the CloudHosts fixture,
 * whose device records are then read directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Views.Pages;
using Xunit;

namespace JalveRen.Tests
{
    public class DeviceListTests : IClassFixture<CloudHosts>
    {
        private readonly CloudHosts hosts;

        public DeviceListTests(CloudHosts hosts)
        {
            this.hosts = hosts;
        }

        /// <summary>
        /// Builds a device with just a serial, an address and a setting with the given Permission,
        /// which is enough for these helpers.
        /// </summary>
        private static Device Camera(string serial, string address, bool permission)
        {
            return new Device
            {
                Serial = serial,
                IPAddress = address,
                DeviceInfo = new Device.DeviceSetting { Permission = permission },
            };
        }

        [Fact]
        public void ChooseDevicesKeepsJobsToCamerasTheyMayChange()
        {
            var readable = Camera("S1", "192.168.0.10", true);
            var denied = Camera("S2", "192.168.0.11", false);
            string message;

            // An empty selection gives null and a message asking for a camera to be chosen.
            Assert.Null(DeviceListLogic.ChooseDevices(new Device[0], false, true, out message));
            Assert.Equal("カメラを選択してください。", message);

            // With the second argument true, two selected cameras are refused even though one of
            // them is readable.
            Assert.Null(DeviceListLogic.ChooseDevices(new[] { readable, denied }, true, false, out message));
            Assert.Equal("カメラを1台だけ選択してください。", message);

            // With the third argument true, one camera without permission blocks the whole choice,
            // and only its serial, S2, is named.
            Assert.Null(DeviceListLogic.ChooseDevices(new[] { readable, denied }, false, true, out message));
            Assert.Contains("S2", message);
            Assert.DoesNotContain("S1", message);

            // Showing device information needs no permission.
            Assert.Equal(new List<Device> { denied }, DeviceListLogic.ChooseDevices(new[] { denied }, true, false, out message));
            // When the choice succeeds, the message is null.
            Assert.Null(message);
        }

        [Fact]
        public void SearchKeepsCamerasOfTheChosenInterface()
        {
            var inside = Camera("S1", "192.168.0.10", false);
            var outside = Camera("S2", "10.0.0.10", false);
            var devices = new List<Device> { inside, outside };
            var netIf = new NetworkInterfaceService();

            // With no interface selected, the same list instance comes back unfiltered.
            Assert.Same(devices, DeviceListLogic.InSelectedNetwork(devices, netIf));

            netIf.SelectedInterface = new NetworkInterfaceInfo("eth", IPAddress.Parse("192.168.0.1"), IPAddress.Parse("255.255.255.0"), null, 1);
            Assert.Equal(new List<Device> { inside }, DeviceListLogic.InSelectedNetwork(devices, netIf));
        }

        [Fact]
        public void SubscriptionIsConfirmedOnlyAsTheWindowClosesItself()
        {
            var plan = new SubscriptionItem { ID = 1 };
            var owner = new EvvoniaUser { Number = "U1" };
            var first = new DateTime(2030, 4, 1);

            Assert.True(DeviceListLogic.IsSubscriptionConfirmed(plan, owner, first));
            // Closed without choosing, or after "契約する" failed on a missing date.
            Assert.False(DeviceListLogic.IsSubscriptionConfirmed(null, null, default(DateTime)));
            // default(DateTime) counts as no date chosen.
            Assert.False(DeviceListLogic.IsSubscriptionConfirmed(plan, owner, default(DateTime)));
            // 2 April is refused where 1 April was accepted, so the date value itself is checked
            // as well.
            Assert.False(DeviceListLogic.IsSubscriptionConfirmed(plan, owner, new DateTime(2030, 4, 2)));
        }

        [Fact]
        public async Task SubscribeMakesTheCallsOfTheWindowsChoices()
        {
            var contractDate = new DateTime(2030, 4, 1);
            var plan = new SubscriptionItem { ID = 2 };
            var owner = new EvvoniaUser { Number = "U0002" };
            var group = new DeviceGroup { ID = 2 };
            var installer = new EvvoniaUser { Number = "I0001" };

            // Null means every step succeeded. The contract date is stored as yyyy-MM-dd, and
            // owner, group and installer are all set.
            Assert.Null(await DeviceListLogic.Subscribe("dev-axis-0001", plan, contractDate, owner, group, installer));
            var axis = hosts.Cloud.Devices.Single(d => d.DeviceId == "dev-axis-0001");
            Assert.Equal("2030-04-01", axis.Subscriptions.Single(s => s.ItemId == 2).ContractDate);
            Assert.Equal("U0002", axis.Owner);
            Assert.Equal(2, axis.GroupId);
            Assert.Equal("I0001", axis.Installer);

            // A failed step stops the later ones; no group or installer chosen means no call.
            Assert.Equal("契約の作成に失敗しました。",
                await DeviceListLogic.Subscribe("dev-canon-0001", new SubscriptionItem { ID = 99 }, contractDate, owner, null, null));
            // The owner stays U0001, so the failed contract stopped the owner change that would
            // have followed.
            Assert.Equal("U0001", hosts.Cloud.Devices.Single(d => d.DeviceId == "dev-canon-0001").Owner);
            // With no group or installer chosen, only the contract and owner change, and GroupId
            // and Installer stay null.
            Assert.Null(await DeviceListLogic.Subscribe("dev-canon-0001", plan, contractDate, owner, null, null));
            var canon = hosts.Cloud.Devices.Single(d => d.DeviceId == "dev-canon-0001");
            Assert.Equal("U0002", canon.Owner);
            Assert.Null(canon.GroupId);
            Assert.Null(canon.Installer);
        }
    }
}
