/*
 * Reads VIVOTEK getparam.cgi answers. From strips the quotes and hands plain "key=value" lines to
 * the base parser, which calls the VIVOTEK SetValue here. The model name and extended model name
 * are kept privately, and the product number is rebuilt whenever either arrives, so their order in
 * the answer does not matter.
 */
using JalveRen.Constants;
using JalveRen.Views.Windows;

namespace JalveRen.Models
{
    /// <summary>
    /// Settings of a VIVOTEK camera. getparam.cgi answers "key='value'" lines.
    /// </summary>
    public class VivotekDeviceSetting : Device.DeviceSetting
    {
        /// <summary>
        /// Unknown means the camera gave no extended model name, and None means it gave one without
        /// PELTEZA.
        /// </summary>
        public enum VIVO_FIRM_CUSTOMIZED_ID
        {
            Unknown,
            None,
            PELTEZA,
        }

        /// <summary>
        /// Both are filled only by SetValue, and both feed SetProductNumber and FirmCustomizedId.
        /// </summary>
        private string modelName;
        private string extendedModelName;

        public VivotekDeviceSetting()
        {
            Vendor = DeviceVendor.VIVOTEK;
        }

        /// <summary>
        /// Firmware customized for a reseller, told by the extended model name: PELTEZA when it
        /// names PELTEZA, None for any other name, Unknown when the camera gave none.
        /// </summary>
        public VIVO_FIRM_CUSTOMIZED_ID FirmCustomizedId
        {
            get
            {
                if (string.IsNullOrEmpty(extendedModelName))
                {
                    return VIVO_FIRM_CUSTOMIZED_ID.Unknown;
                }
                // The check ignores case and looks anywhere in the name, so "FD9389-pelteza" also
                // gives PELTEZA.
                return extendedModelName.ToUpper().Contains("PELTEZA") ? VIVO_FIRM_CUSTOMIZED_ID.PELTEZA : VIVO_FIRM_CUSTOMIZED_ID.None;
            }
        }

        public override void From(string response)
        {
            base.From(response.Replace("'", string.Empty));
        }

        /// <summary>
        /// Does not call the base, so the AXIS keys have no effect on a VIVOTEK setting.
        /// </summary>
        public override void SetValue(string key, string value)
        {
            switch (key)
            {
                case VIVOTEK_PARAMETER_TIMEZONE:
                    TimeZone = value;
                    break;
                case VIVOTEK_PARAMETER_FREQUENCY:
                    Frequency = value;
                    break;
                case VIVOTEK_PARAMETER_EXPOSURE:
                    Exposure = value;
                    break;
                case VIVOTEK_PARAMETER_BOOT_PROTO:
                    SetBootProto(value == VIVOTEK_BOOTPROTO_DHCP ? BootProto.DHCP : BootProto.FixedIP);
                    break;
                case VIVOTEK_PARAMETER_IP_ADDRESS:
                    IP = value;
                    break;
                case VIVOTEK_PARAMETER_SUBNET_MASK:
                    SubnetMask = value;
                    break;
                case VIVOTEK_PARAMETER_DEFAULT_GW:
                    DefaultGateway = value;
                    break;
                case VIVOTEK_PARAMETER_PRIMARY_DNS:
                    PrimaryDNS = value;
                    break;
                case VIVOTEK_PARAMETER_SECONDARY_DNS:
                    SecondaryDNS = value;
                    break;
                case VIVOTEK_PARAMETER_PROD_NUMBER:
                    modelName = value;
                    // Recomputed here and again when the extended name arrives, so the prefix is
                    // right whichever comes last.
                    SetProductNumber();
                    break;
                case VIVOTEK_PARAMETER_EXTENDED_MODEL_NAME:
                    extendedModelName = value;
                    SetProductNumber();
                    break;
                case VIVOTEK_PARAMETER_FIRMWARE_VER:
                    // "FD9389-EHV-v2-VVTK-0100a" gives "0100a", the form the cloud lists.
                    FirmwareVersion = Version.From(value);
                    break;
            }
        }

        /// <summary>
        /// The cloud's model id: "pelteza-" or "vvtk-" before the model name.
        /// </summary>
        private void SetProductNumber()
        {
            // Nothing is set until the model name is known. An extended name that arrives first
            // only affects the prefix chosen later. With modelName "FD9389-EHV-v2" and an extended
            // name containing PELTEZA, the result is "pelteza-FD9389-EHV-v2", and without one it
            // is "vvtk-FD9389-EHV-v2".
            if (modelName != null)
            {
                ProductNumber = (FirmCustomizedId == VIVO_FIRM_CUSTOMIZED_ID.PELTEZA ? "pelteza-" : "vvtk-") + modelName;
            }
        }
    }
}
