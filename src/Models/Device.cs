/*
 * Device holds one discovered camera, with two nested records: DeviceSetting is read from the
 * camera and ServerSetting comes from the cloud. DeviceSetting.From splits a "key=value" answer
 * into pairs and sends each one to SetValue, which vendor subclasses override with their own keys.
 * Services also pass the parameters they have just written to SetValue, so the in-memory copy
 * follows the camera. The ServerSetting factory methods build the states the cloud can report, and
 * IsActivated combines registration with the issued token.
 */
using JalveRen.Constants;
using JalveRen.Views.Windows;
using System;
using System.Collections.Generic;

namespace JalveRen.Models
{
    public class Device
    {
        /// <summary>
        /// OK is the only member, so it is also the zero default.
        /// </summary>
        public enum DeviceStatusCode
        {
            /// <summary>
            /// The device may be initialized. Default of every new Device.
            /// </summary>
            OK,
        }

        public string Serial { get; set; }
        public string IPAddress { get; set; }
        public string ModelName { get; set; }

        /// <summary>
        /// Address of the interface that discovered the device; "0.0.0.0" means any.
        /// </summary>
        public string Dest { get; set; }
        /// <summary>
        /// Starts as UNKNOWN until something assigns the model.
        /// </summary>
        public Model Model { get; set; } = Model.UNKNOWN;
        public DeviceSetting DeviceInfo { get; set; }
        public ServerSetting ServerInfo { get; set; }
        /// <summary>
        /// AxisDeviceService sets this to true before reading settings and to false once the camera
        /// answers with success or 401, so it stays true after other failures.
        /// </summary>
        public bool APIErrorPossibility { get; set; }
        public DeviceStatusCode DeviceStatus { get; set; }

        /// <summary>
        /// Settings read from the camera. The vendor subclasses parse their own answers; this
        /// base class reads "key=value" lines and knows the AXIS parameters.
        /// </summary>
        public class DeviceSetting
        {
            /// <summary>
            /// Full AXIS parameter names as param.cgi reports them, for example
            /// "root.Network.BootProto=dhcp". AxisDeviceService requests these names, and the base
            /// SetValue matches them exactly.
            /// </summary>
            public const string AXIS_PARAMETER_TIMEZONE = "root.Time.POSIXTimeZone";
            public const string AXIS_PARAMETER_FREQUENCY = "root.ImageSource.I0.Sensor.PowerLineFrequency";
            public const string AXIS_PARAMETER_EXPOSURE = "root.ImageSource.I0.Sensor.Exposure";
            public const string AXIS_PARAMETER_FREQ_SET = "root.ImageSource.I0.Sensor.CaptureFrequency";
            public const string AXIS_PARAMETER_PROD_NUMBER = "root.Brand.ProdNbr";
            public const string AXIS_PARAMETER_FIRMWARE_VER = "root.Properties.Firmware.Version";
            public const string AXIS_PARAMETER_ARCHITECTURE = "root.Properties.System.Architecture";
            public const string AXIS_PARAMETER_BOOT_PROTO = "root.Network.BootProto";
            public const string AXIS_PARAMETER_IP_ADDRESS = "root.Network.eth0.IPAddress";
            public const string AXIS_PARAMETER_SUBNET_MASK = "root.Network.eth0.SubnetMask";
            public const string AXIS_PARAMETER_DEFAULT_GW = "root.Network.DefaultRouter";
            public const string AXIS_PARAMETER_PRIMARY_DNS = "root.Network.Resolver.NameServer1";
            public const string AXIS_PARAMETER_SECONDARY_DNS = "root.Network.Resolver.NameServer2";
            /// <summary>
            /// Boot protocol values written to and read from root.Network.BootProto. On reading,
            /// anything other than "dhcp" counts as a fixed IP.
            /// </summary>
            public const string AXIS_BOOTPROTO_DHCP = "dhcp";
            public const string AXIS_BOOTPROTO_FIXED_IP = "none";

            /// <summary>
            /// VIVOTEK getparam.cgi keys, matched by VivotekDeviceSetting.SetValue. The base
            /// SetValue ignores them.
            /// </summary>
            public const string VIVOTEK_PARAMETER_TIMEZONE = "system_timezoneindex";
            public const string VIVOTEK_PARAMETER_FREQUENCY = "videoin_c0_powerlinefrequency";
            public const string VIVOTEK_PARAMETER_EXPOSURE = "videoin_c0_exposurelevel";
            public const string VIVOTEK_PARAMETER_BOOT_PROTO = "network_type";
            public const string VIVOTEK_PARAMETER_IP_ADDRESS = "network_ipaddress";
            public const string VIVOTEK_PARAMETER_SUBNET_MASK = "network_subnet";
            public const string VIVOTEK_PARAMETER_DEFAULT_GW = "network_router";
            public const string VIVOTEK_PARAMETER_PRIMARY_DNS = "network_dns1";
            public const string VIVOTEK_PARAMETER_SECONDARY_DNS = "network_dns2";
            public const string VIVOTEK_PARAMETER_PROD_NUMBER = "system_info_modelname";
            public const string VIVOTEK_PARAMETER_EXTENDED_MODEL_NAME = "system_info_extendedmodelname";
            public const string VIVOTEK_PARAMETER_FIRMWARE_VER = "system_info_firmwareversion";
            public const string VIVOTEK_PARAMETER_SERIALNUMBER = "system_info_serialnumber";
            public const string VIVOTEK_PARAMETER_NETWORK_RESTART = "network_restart";
            public const string VIVOTEK_PARAMETER_VADP_MODULE_SAVE2SD = "vadp_module_save2sd";
            public const string VIVOTEK_PARAMETER_PASSWORD_INDEX = "index";
            public const string VIVOTEK_PARAMETER_PASSWORD = "userpass";
            public const string VIVOTEK_PARAMETER_PASSWORD_CONFIRM = "userpass_confirm";
            public const string VIVOTEK_PARAMETER_PASSWORD_USERNAME = "username";
            public const string VIVOTEK_PARAMETER_ACCOUNT_CGI_METHOD = "method";
            public const string VIVOTEK_PARAMETER_RESTORE_DEFAULT_ALL = "system_restoreexcept";
            public const string VIVOTEK_PARAMETER_SYSTEM_RESTORE = "system_restore";
            public const string VIVOTEK_BOOTPROTO_DHCP = "dhcp";
            public const string VIVOTEK_BOOTPROTO_FIXED_IP = "static";

            /// <summary>
            /// False when the settings could not be read (see CreateForbidden). Services set it to
            /// true on a successful read.
            /// </summary>
            public bool Permission { get; set; }
            /// <summary>
            /// Services set this by comparing the password that worked with the default one.
            /// </summary>
            public bool PasswordChanged { get; set; }
            /// <summary>
            /// The base class never sets this, so it keeps the enum default. Vendor subclasses set
            /// it in their constructors.
            /// </summary>
            public DeviceVendor Vendor { get; protected set; }

            /// <summary>
            /// The product as the cloud names the model, e.g. "canon-VB-S32D".
            /// </summary>
            public string ProductNumber { get; protected set; }
            public Version FirmwareVersion { get; set; }
            public string BuildNumber { get; set; }
            public DeviceArchitecture Architecture { get; protected set; }
            public string DevelopmentVersion { get; protected set; }
            public string IP { get; set; }
            public string SubnetMask { get; protected set; }
            public string DefaultGateway { get; protected set; }
            public string PrimaryDNS { get; protected set; }
            public string SecondaryDNS { get; protected set; }
            public BootProto BootProtoValue { get; protected set; }
            public string BootProtoDescription { get; protected set; }
            public string TimeZone { get; protected set; }
            public string Frequency { get; protected set; }
            public string Exposure { get; protected set; }
            public string EvvoniaAgentVersion { get; set; }
            public string EvvoniaAgentIndex { get; set; }
            public string EvvoniaClientVersion { get; set; }
            public string EvvoniaClientIndex { get; set; }

            /// <summary>
            /// Only Permission is stated. Every other member keeps its default, so strings are null
            /// and FirmwareVersion is null.
            /// </summary>
            public static DeviceSetting CreateForbidden()
            {
                return new DeviceSetting { Permission = false };
            }

            /// <summary>
            /// Reads a camera answer of "key=value" lines; each pair goes to SetValue.
            /// </summary>
            public virtual void From(string response)
            {
                // Splitting on both '\r' and '\n' with empty entries removed handles CRLF and LF
                // answers alike. Only the first '=' separates key from value: "a=b=c" gives key
                // "a" and value "b=c". A line with no '=', or one starting with '=', is skipped. A
                // null response throws.
                foreach (var line in response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var index = line.IndexOf('=');
                    if (index > 0)
                    {
                        SetValue(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim());
                    }
                }
            }

            /// <summary>
            /// Takes one camera parameter, as read from the camera or as just written to it.
            /// Unknown keys are ignored.
            /// </summary>
            public virtual void SetValue(string key, string value)
            {
                // Keys are compared exactly and case-sensitively. Keys this class does not know
                // fall through without effect, so one answer can carry extra parameters.
                switch (key)
                {
                    case AXIS_PARAMETER_TIMEZONE:
                        TimeZone = value;
                        break;
                    case AXIS_PARAMETER_FREQUENCY:
                        Frequency = value;
                        break;
                    case AXIS_PARAMETER_EXPOSURE:
                        Exposure = value;
                        break;
                    case AXIS_PARAMETER_PROD_NUMBER:
                        ProductNumber = value;
                        break;
                    case AXIS_PARAMETER_FIRMWARE_VER:
                        FirmwareVersion = Version.Of(value);
                        break;
                    case AXIS_PARAMETER_ARCHITECTURE:
                        Architecture = DeviceArchitecture.FromName(value);
                        break;
                    case AXIS_PARAMETER_BOOT_PROTO:
                        // Only the exact text "dhcp" selects DHCP, so "DHCP" or an empty value
                        // gives FixedIP.
                        SetBootProto(value == AXIS_BOOTPROTO_DHCP ? BootProto.DHCP : BootProto.FixedIP);
                        break;
                    case AXIS_PARAMETER_IP_ADDRESS:
                        IP = value;
                        break;
                    case AXIS_PARAMETER_SUBNET_MASK:
                        SubnetMask = value;
                        break;
                    case AXIS_PARAMETER_DEFAULT_GW:
                        DefaultGateway = value;
                        break;
                    case AXIS_PARAMETER_PRIMARY_DNS:
                        PrimaryDNS = value;
                        break;
                    case AXIS_PARAMETER_SECONDARY_DNS:
                        SecondaryDNS = value;
                        break;
                }
            }

            /// <summary>
            /// Changes only the boot protocol and its description. IP, mask, gateway and DNS keep
            /// their last values.
            /// </summary>
            public virtual void SetDHCPSetting()
            {
                SetBootProto(BootProto.DHCP);
            }

            /// <summary>
            /// Settings written to the camera when it is initialized; the base setting has none.
            /// </summary>
            public virtual Dictionary<string, string> GetDefaultSetting()
            {
                // Returns a new empty dictionary on every call, so a caller may add to it without
                // affecting others.
                return new Dictionary<string, string>();
            }

            /// <summary>
            /// Keeps BootProtoValue and BootProtoDescription in step. Set the boot protocol only
            /// through this method so the display text never disagrees with the value.
            /// </summary>
            protected void SetBootProto(BootProto value)
            {
                BootProtoValue = value;
                // Non-DHCP values get the fixed-IP display text.
                BootProtoDescription = value == BootProto.DHCP ? "DHCP" : "固定IP";
            }
        }

        /// <summary>
        /// What the cloud service knows of the device.
        /// </summary>
        public class ServerSetting
        {
            /// <summary>
            /// The cloud gave out the device's credential.
            /// </summary>
            public bool Permission { get; set; }
            /// <summary>
            /// Together with SerialRegisterd, this decides IsActivated.
            /// </summary>
            public string DeviceToken { get; set; }
            public string DeviceID { get; set; }
            /// <summary>
            /// Has a private setter, so it is only set through the factory methods below. A
            /// ServerSetting made with new has it false.
            /// </summary>
            public bool SerialRegisterd { get; private set; }

            /// <summary>
            /// A registered device is activated once the cloud has issued its token.
            /// </summary>
            public bool IsActivated
            {
                // For example, CreateAvailable gives true registration but a null token, so the
                // device is not activated until DeviceToken is assigned.
                get { return SerialRegisterd && !string.IsNullOrEmpty(DeviceToken); }
            }

            /// <summary>
            /// Permission and registration are both false, and the token and ID are null.
            /// </summary>
            public static ServerSetting CreateForbidden()
            {
                return new ServerSetting { Permission = false, SerialRegisterd = false };
            }

            /// <summary>
            /// Builds the same field values as CreateForbidden, so the two states cannot be told
            /// apart from the object alone.
            /// </summary>
            public static ServerSetting CreateNotFound()
            {
                return new ServerSetting { Permission = false, SerialRegisterd = false };
            }

            /// <summary>
            /// Registered and permitted, but DeviceToken is still null, so IsActivated is false
            /// until a token is set.
            /// </summary>
            public static ServerSetting CreateAvailable()
            {
                return new ServerSetting { Permission = true, SerialRegisterd = true };
            }
        }
    }
}
