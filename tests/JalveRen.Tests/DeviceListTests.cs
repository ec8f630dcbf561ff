using System;
using System.Collections.Generic;
using System.Net;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Views.Pages;
using Xunit;

namespace JalveRen.Tests
{
    public class DeviceListTests
    {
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

            Assert.Null(DeviceListLogic.ChooseDevices(new Device[0], false, true, out message));
            Assert.Equal("カメラを選択してください。", message);

            Assert.Null(DeviceListLogic.ChooseDevices(new[] { readable, denied }, true, false, out message));
            Assert.Equal("カメラを1台だけ選択してください。", message);

            Assert.Null(DeviceListLogic.ChooseDevices(new[] { readable, denied }, false, true, out message));
            Assert.Contains("S2", message);
            Assert.DoesNotContain("S1", message);

            // Showing device information needs no permission.
            Assert.Equal(new List<Device> { denied }, DeviceListLogic.ChooseDevices(new[] { denied }, true, false, out message));
            Assert.Null(message);
        }

        [Fact]
        public void SearchKeepsCamerasOfTheChosenInterface()
        {
            var inside = Camera("S1", "192.168.0.10", false);
            var outside = Camera("S2", "10.0.0.10", false);
            var devices = new List<Device> { inside, outside };
            var netIf = new NetworkInterfaceService();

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
            Assert.False(DeviceListLogic.IsSubscriptionConfirmed(plan, owner, default(DateTime)));
            Assert.False(DeviceListLogic.IsSubscriptionConfirmed(plan, owner, new DateTime(2030, 4, 2)));
        }
    }
}
