using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Views.Windows;
using Xunit;

namespace JalveRen.Tests
{
    public class DeviceSettingParseTests
    {
        [Fact]
        public void CanonAnswerAndIPChange()
        {
            var setting = new CanonDeviceSetting();
            setting.From("ra00Val=VB-S32D\nra01Val=Ver.+2.1.0\nra02Val=B123\nna00Val=0\nna02Val=255.255.255.0\n"
                + "na03Val=192.168.0.1\nna04Val=192.168.0.2\nna05Val=192.168.0.3\nua00Val=admin\n");

            Assert.Equal(DeviceVendor.CANON, setting.Vendor);
            Assert.Equal("canon-VB-S32D", setting.ProductNumber);
            Assert.Equal("Ver. 2.1.0", setting.FirmwareVersion.ToString());
            Assert.Equal(2, setting.FirmwareVersion.Major);
            Assert.Equal("B123", setting.BuildNumber);
            Assert.Equal(BootProto.FixedIP, setting.BootProtoValue);
            Assert.Equal("255.255.255.0", setting.SubnetMask);
            Assert.Equal("192.168.0.1", setting.DefaultGateway);
            Assert.Equal("192.168.0.3", setting.SecondaryDNS);

            setting.SetValue(CanonDeviceSetting.IP_ADDRESS, "192.168.0.20");
            Assert.Equal("192.168.0.20", setting.IP);
            setting.SetDCHPSetting();
            Assert.Equal(BootProto.DHCP, setting.BootProtoValue);
            Assert.Equal("DHCP", setting.BootProtoDescription);
        }

        [Fact]
        public void VivotekAnswerGivesModelIdAndCustomizedFirmware()
        {
            var setting = new VivotekDeviceSetting();
            setting.From("system_timezoneindex='320'\r\nvideoin_c0_powerlinefrequency='60'\r\nvideoin_c0_exposurelevel='6'\r\n"
                + "network_type='static'\r\nnetwork_ipaddress='192.168.0.30'\r\nnetwork_subnet='255.255.255.0'\r\n"
                + "network_router='192.168.0.1'\r\nnetwork_dns1='8.8.8.8'\r\nnetwork_dns2=''\r\n"
                + "system_info_modelname='FD9389-EHV-v2'\r\nsystem_info_extendedmodelname='FD9389-EHV-v2'\r\n"
                + "system_info_firmwareversion='FD9389-EHV-v2-VVTK-0100a'\r\n");

            Assert.Equal("vvtk-FD9389-EHV-v2", setting.ProductNumber);
            Assert.Equal(VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.None, setting.FirmCustomizedId);
            Assert.Equal("0100a", setting.FirmwareVersion.ToString());
            Assert.Equal(("320", "60", "6"), (setting.TimeZone, setting.Frequency, setting.Exposure));
            Assert.Equal(BootProto.FixedIP, setting.BootProtoValue);
            Assert.Equal("192.168.0.30", setting.IP);
            Assert.Equal("8.8.8.8", setting.PrimaryDNS);
            Assert.Equal("", setting.SecondaryDNS);

            var pelteza = new VivotekDeviceSetting();
            pelteza.From("system_info_modelname='DV-C2430'\r\nsystem_info_extendedmodelname='PELTEZA DV-C2430'\r\n");
            Assert.Equal(VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.PELTEZA, pelteza.FirmCustomizedId);
            Assert.Equal("pelteza-DV-C2430", pelteza.ProductNumber);
            Assert.Equal(VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.Unknown, new VivotekDeviceSetting().FirmCustomizedId);
        }

        [Fact]
        public void IProAnswersAndNetworkForm()
        {
            var setting = new IProDeviceSetting();
            setting.From("model=WV-S1136\nfirmware_version=2.40\narchitecture=s3l\ntimezone=GMT+09:00\nfrequency=50Hz\n"
                + "dhcp=0\nIP_addr1=192\nIP_addr2=168\nIP_addr3=0\nIP_addr4=40\nnetmask1=255\nnetmask2=255\nnetmask3=255\nnetmask4=0\n");
            setting.From("ext_ramextend=1\r\nsdcard_total=30000\r\nsdcard_remain=1024\r\n");
            setting.From("sdcard=on\n");

            Assert.Equal("WV-S1136", setting.ProductNumber);
            Assert.True(setting.FirmwareVersion.CompareTo(Version.Of("2.49")) < 0);
            Assert.Equal(IProDeviceSetting.IPRO_ARCHITECTURE_ID.s3l, setting.ArchitectureID);
            Assert.Equal("s3l", setting.Architecture.ToString());
            Assert.Equal(("GMT+09:00", "50Hz"), (setting.TimeZone, setting.Frequency));
            Assert.Equal(BootProto.FixedIP, setting.BootProtoValue);
            Assert.Equal("192.168.0.40", setting.IP);
            Assert.Equal("255.255.255.0", setting.SubnetMask);
            Assert.True(setting.RamExtendMode);
            Assert.Equal(IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_ENABLE, setting.SupportSDCard);
            Assert.Equal((30000, 1024), (setting.SDCardTotalSize, setting.SDCardRemainSize));

            // The fields the service posts to /cgi-bin/network are copied in with SetValue.
            setting.SetValue("Randomnum", "abc");
            setting.SetValue("dhcp", "1");
            setting.SetValue("IP_addr4", "41");
            Assert.Equal(BootProto.DHCP, setting.BootProtoValue);
            Assert.Equal("192.168.0.41", setting.IP);
        }
    }
}
