using JalveRen.Constants;
using JalveRen.Views.Windows;
using System.Linq;

namespace JalveRen.Models
{
    /// <summary>
    /// Settings of a CANON camera. The camera answers /admin/-set-?el=id,id,... with "id=value"
    /// lines (the id may carry "Val", as in "ra00Val"), spaces in values written as "+".
    /// </summary>
    public class CanonDeviceSetting : Device.DeviceSetting
    {
        public const string MODEL_NAME = "ra00";
        public const string FIRMWARE_VER = "ra01";
        public const string BUILD_NUMBER = "ra02";
        public const string SERIAL_NUMBER = "ra12";
        public const string BOOT_PROTO = "na00";
        public const string IP_ADDRESS = "na01";
        public const string SUBNET_MASK = "na02";
        public const string DEFAULT_GW = "na03";
        public const string PRIMARY_DNS = "na04";
        public const string SECONDARY_DNS = "na05";
        public const string USER_NAME = "ua00";
        public const string BOOT_PROTO_DHCP = "1";
        public const string BOOT_PROTO_FIXED_IP = "0";

        public CanonDeviceSetting()
        {
            Vendor = DeviceVendor.CANON;
        }

        public bool IsEvvoniaFunctionEnabled { get; set; }

        public override void From(string response)
        {
            base.From(response.Replace("+", " "));
        }

        public override void SetValue(string key, string value)
        {
            switch (key.Replace("Val", string.Empty))
            {
                case MODEL_NAME:
                    ProductNumber = "canon-" + value;
                    break;
                case FIRMWARE_VER:
                    FirmwareVersion = ParseFirmwareVersion(value);
                    break;
                case BUILD_NUMBER:
                    BuildNumber = value;
                    break;
                case BOOT_PROTO:
                    SetBootProto(value == BOOT_PROTO_DHCP ? BootProto.DHCP : BootProto.FixedIP);
                    break;
                case IP_ADDRESS:
                    IP = value;
                    break;
                case SUBNET_MASK:
                    SubnetMask = value;
                    break;
                case DEFAULT_GW:
                    DefaultGateway = value;
                    break;
                case PRIMARY_DNS:
                    PrimaryDNS = value;
                    break;
                case SECONDARY_DNS:
                    SecondaryDNS = value;
                    break;
            }
        }

        /// <summary>
        /// The camera gives e.g. "Ver. 2.1.0": the text is kept whole (the service splits it at
        /// the space) and Major/Minor come from the number after the last space.
        /// </summary>
        private static Version ParseFirmwareVersion(string value)
        {
            // A splitter that a line cannot hold keeps the whole text.
            var version = Version.From(value, '\n');
            var number = Version.Of(value.Split(' ').Last());
            if (number != null)
            {
                version.Major = number.Major;
                version.Minor = number.Minor;
            }
            return version;
        }
    }
}
