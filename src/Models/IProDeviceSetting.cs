/*
 * Reads IPRO camera answers. Named keys are handled one by one, and any other key ending in a
 * digit from 1 to 4 is taken as one octet of an address. Octets are collected per key prefix in a
 * dictionary that lives as long as the setting, so answers fed through From separately, or one
 * pair at a time, add up. An address property stays null until all four of its octets have arrived
 * and are non-empty.
 */
using JalveRen.Constants;
using JalveRen.Views.Windows;
using System;
using System.Collections.Generic;

namespace JalveRen.Models
{
    /// <summary>
    /// Settings of an IPRO camera, gathered from several "key=value" answers (getinfo, getdata,
    /// get_capability). Addresses use the keys of the /cgi-bin/network form: one key per octet,
    /// e.g. IP_addr1..IP_addr4.
    /// </summary>
    public class IProDeviceSetting : Device.DeviceSetting
    {
        /// <summary>
        /// SDCARD_UNKNOWN comes first, so it is the value before any "sdcard" key has been read.
        /// </summary>
        public enum IPRO_SDCARD_SUPPORT_MODE
        {
            SDCARD_UNKNOWN,
            NONE,
            SDCARD_ENABLE,
            SDCARD_DISABLE,
            SDCARD_NOT_SUPPORT,
        }

        /// <summary>
        /// Member names match the exact architecture texts the camera reports. unknown is the
        /// default.
        /// </summary>
        public enum IPRO_ARCHITECTURE_ID
        {
            unknown,
            s2,
            s3l,
        }

        private const string KEY_MODEL = "model";
        private const string KEY_FIRMWARE_VERSION = "firmware_version";
        private const string KEY_ARCHITECTURE = "architecture";
        private const string KEY_TIMEZONE = "timezone";
        private const string KEY_FREQUENCY = "frequency";
        private const string KEY_DHCP = "dhcp";
        private const string KEY_RAMEXTEND = "ext_ramextend";
        private const string KEY_SDCARD = "sdcard";
        private const string KEY_SDCARD_TOTAL = "sdcard_total";
        private const string KEY_SDCARD_REMAIN = "sdcard_remain";
        private const string KEY_IP_ADDRESS = "IP_addr";
        private const string KEY_SUBNET_MASK = "netmask";
        private const string KEY_DEFAULT_GW = "gateway";
        private const string KEY_PRIMARY_DNS = "pri_server";
        private const string KEY_SECONDARY_DNS = "sec_server";

        /// <summary>
        /// Maps an address key prefix, such as "IP_addr", to its four octet slots. It is never
        /// cleared, so a later value replaces only its own slot and keeps the other three.
        /// </summary>
        private readonly Dictionary<string, string[]> octets = new Dictionary<string, string[]>();

        public IProDeviceSetting()
        {
            // Sets the protected Vendor, which the base class leaves at its default.
            Vendor = DeviceVendor.IPRO;
        }

        public bool InitializedRootPassword { get; set; }
        public bool RamExtendMode { get; set; }
        public bool SDCardExtMode { get; set; }
        public IPRO_SDCARD_SUPPORT_MODE SupportSDCard { get; set; }
        public IPRO_ARCHITECTURE_ID ArchitectureID { get; private set; }
        public string EvvoniaClientStatus { get; set; }

        /// <summary>
        /// SD card sizes in MB.
        /// </summary>
        public int SDCardTotalSize { get; private set; }
        public int SDCardRemainSize { get; private set; }

        /// <summary>
        /// Named keys return early, so they never reach the octet handling below, even when they
        /// end in a digit.
        /// </summary>
        public override void SetValue(string key, string value)
        {
            switch (key)
            {
                case KEY_MODEL:
                    ProductNumber = value;
                    return;
                case KEY_FIRMWARE_VERSION:
                    FirmwareVersion = Version.Of(value);
                    return;
                case KEY_ARCHITECTURE:
                    Architecture = DeviceArchitecture.FromName(value);
                    // Only the exact texts "s2" and "s3l" select an id. Anything else, including
                    // null, gives unknown, while Architecture is still set from the same value.
                    ArchitectureID = value == "s2" ? IPRO_ARCHITECTURE_ID.s2 : value == "s3l" ? IPRO_ARCHITECTURE_ID.s3l : IPRO_ARCHITECTURE_ID.unknown;
                    return;
                case KEY_TIMEZONE:
                    TimeZone = value;
                    return;
                case KEY_FREQUENCY:
                    Frequency = value;
                    return;
                case KEY_DHCP:
                    // Only "1" means DHCP. "0", an empty value or any other text gives FixedIP.
                    SetBootProto(value == "1" ? BootProto.DHCP : BootProto.FixedIP);
                    return;
                case KEY_RAMEXTEND:
                    // Only "1" turns the mode on. Any other value turns it off.
                    RamExtendMode = value == "1";
                    return;
                case KEY_SDCARD:
                    SupportSDCard = ParseSDCard(value);
                    return;
                case KEY_SDCARD_TOTAL:
                    // A non-numeric value gives 0 rather than an exception. The same holds for the
                    // remaining size below.
                    SDCardTotalSize = int.TryParse(value, out int total) ? total : 0;
                    return;
                case KEY_SDCARD_REMAIN:
                    SDCardRemainSize = int.TryParse(value, out int remain) ? remain : 0;
                    return;
            }

            // One octet of an address: prefix and its number 1 to 4
            var last = key.Length > 1 ? key[key.Length - 1] : ' ';
            // The key is ignored when its last character is not '1' to '4', or when the key has
            // only one character (last is then ' ').
            if (last < '1' || last > '4')
            {
                return;
            }
            var prefix = key.Substring(0, key.Length - 1);
            if (!octets.TryGetValue(prefix, out var parts))
            {
                // A new prefix starts with four null slots, so no address is built until every
                // slot is filled.
                parts = new string[4];
                octets[prefix] = parts;
            }
            // Subtracting '1' maps '1'..'4' to indexes 0..3, so "IP_addr3" fills slot 2.
            parts[last - '1'] = value;
            var address = Array.TrueForAll(parts, p => !string.IsNullOrEmpty(p)) ? string.Join(".", parts) : null;
            // A prefix not listed here still gets its slots stored, but no property is set.
            switch (prefix)
            {
                case KEY_IP_ADDRESS:
                    IP = address;
                    break;
                case KEY_SUBNET_MASK:
                    SubnetMask = address;
                    break;
                case KEY_DEFAULT_GW:
                    DefaultGateway = address;
                    break;
                case KEY_PRIMARY_DNS:
                    PrimaryDNS = address;
                    break;
                case KEY_SECONDARY_DNS:
                    SecondaryDNS = address;
                    break;
            }
        }

        /// <summary>
        /// "none": no SD card slot, "on"/"off": the card's use is enabled/disabled, "unsupported":
        /// a slot the camera cannot use for applications.
        /// </summary>
        private static IPRO_SDCARD_SUPPORT_MODE ParseSDCard(string value)
        {
            // The match is exact and case-sensitive. "ON", null or any unlisted text gives
            // SDCARD_UNKNOWN.
            switch (value)
            {
                case "none":
                    return IPRO_SDCARD_SUPPORT_MODE.NONE;
                case "on":
                    return IPRO_SDCARD_SUPPORT_MODE.SDCARD_ENABLE;
                case "off":
                    return IPRO_SDCARD_SUPPORT_MODE.SDCARD_DISABLE;
                case "unsupported":
                    return IPRO_SDCARD_SUPPORT_MODE.SDCARD_NOT_SUPPORT;
                default:
                    return IPRO_SDCARD_SUPPORT_MODE.SDCARD_UNKNOWN;
            }
        }
    }
}
