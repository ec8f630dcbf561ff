/*
 * Collects either a DHCP or a fixed IP configuration and exposes it through read-only properties
 * that the caller reads after the window closes. SetCurrentConfig can prefill the form from a
 * device, and the radio buttons enable or disable the five address boxes. On execute, fixed-IP
 * text is normalised by trimHeadZero and then parsed by GetIPAddressValue, which shows a message
 * and throws on bad input. The handler catches that exception and returns with the window still
 * open, so Confirmed is set only on a successful execute.
 */
using System;
using System.Net;
using System.Windows;
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// NetworkSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class NetworkSettingWindow : Window
    {
        public BootProto SettingType { get; private set; }
        public IPAddress IP { get; private set; }
        public IPAddress SubnetMask { get; private set; }
        public IPAddress DefaultGateway { get; private set; }
        public IPAddress PrimaryDNS { get; private set; }
        public IPAddress SecondaryDNS { get; private set; }
        /// <summary>
        /// Stays false if the window is closed any other way, so callers check it before using the
        /// address properties.
        /// </summary>
        public bool Confirmed { get; private set; }

        public NetworkSettingWindow()
        {
            this.InitializeComponent();
            DHCPRadioButton.IsChecked = true;
        }

        private void SettingExecuteButton_Click(object sender, RoutedEventArgs args)
        {
            // A null IsChecked counts as DHCP because of GetValueOrDefault(true).
            SettingType = DHCPRadioButton.IsChecked.GetValueOrDefault(true) ? BootProto.DHCP : BootProto.FixedIP;

            if (SettingType == BootProto.FixedIP)
            {
                // Fields are parsed in order and the first failure skips the rest. Fields assigned
                // before the failure keep their new values while Confirmed stays false.
                try
                {
                    IP = GetIPAddressValue(trimHeadZero(IPAddressText.Text), "IPアドレス", true);
                    SubnetMask = GetIPAddressValue(trimHeadZero(SubnetMaskText.Text), "サブネットマスク", true);
                    DefaultGateway = GetIPAddressValue(trimHeadZero(DefaultGatewayText.Text), "デフォルトゲートウェイ", true);
                    PrimaryDNS = GetIPAddressValue(trimHeadZero(PrimaryDNSText.Text), "プライマリDNS", true);
                    // Secondary DNS is optional, so an empty box yields null instead of an error.
                    SecondaryDNS = GetIPAddressValue(trimHeadZero(SecondaryDNSText.Text), "セカンダリDNS", false);
                }
                catch (Exception)
                {
                    // GetIPAddressValue has already told the user what is wrong, and returning
                    // here leaves the window open for correction.
                    return;
                }
            }
            Confirmed = true;
            Close();

        }

        private IPAddress GetIPAddressValue(string text, string name, bool required = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (required)
                {
                    MessageBox.Show(name + "を入力してください。");
                    throw new InvalidOperationException();
                }
                return null;
            }

            IPAddress ipAddress = null;
            // Only four dotted parts; IPAddress.TryParse alone would also accept forms such as "10.1".
            if (text.Split('.').Length != 4 || IPAddress.TryParse(text, out ipAddress) == false)
            {
                MessageBox.Show(name + "が正しくありません。");
                throw new InvalidOperationException("Invalid " + name + ": value=" + text);
            }

            return ipAddress;
        }

        private void DHCPRadioButton_Checked(object sender, RoutedEventArgs args)
        {
            this.FixedIPSettingEnabled(false);
        }

        private void FixedIPRadioButton_Checked(object sender, RoutedEventArgs args)
        {
            this.FixedIPSettingEnabled(true);
        }

        private void FixedIPSettingEnabled(bool enabled)
        {
            this.IPAddressText.IsEnabled = enabled;
            this.SubnetMaskText.IsEnabled = enabled;
            this.DefaultGatewayText.IsEnabled = enabled;
            this.PrimaryDNSText.IsEnabled = enabled;
            this.SecondaryDNSText.IsEnabled = enabled;
        }

        /// <summary>
        /// Does nothing when the device or its info is null. A fixed-IP device fills all five boxes
        /// from its stored strings. Otherwise fixed IP is only unchecked, which keeps the DHCP
        /// default set in the constructor.
        /// </summary>
        public void SetCurrentConfig(Device device)
        {
            if (device == null || device.DeviceInfo == null)
            {
                return;
            }

            if (device.DeviceInfo.BootProtoValue == BootProto.FixedIP)
            {
                // 固定IPであった
                this.FixedIPRadioButton.IsChecked = true;

                this.IPAddressText.Text = device.DeviceInfo.IP;
                this.SubnetMaskText.Text = device.DeviceInfo.SubnetMask;
                this.DefaultGatewayText.Text = device.DeviceInfo.DefaultGateway;
                this.PrimaryDNSText.Text = device.DeviceInfo.PrimaryDNS;
                this.SecondaryDNSText.Text = device.DeviceInfo.SecondaryDNS;
            }
            else
            {
                // DHCPだった
                this.FixedIPRadioButton.IsChecked = false;
            }
        }

        /// <summary>
        /// アドレス行の先行ゼロを省いた文字列を返します
        /// "010.050.0.1"の場合、"10.50.0.1"を返す
        /// </summary>
        /// <param name="ipAddress"></param>
        private string trimHeadZero(string ipAddress)
        {
            // Returns null for null or empty input, which GetIPAddressValue treats as an empty
            // field.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return null;
            }

            var rows = ipAddress.Split('.');
            if (rows.Length != 4)
            {
                // Returned as typed, so GetIPAddressValue rejects it with a message.
                return ipAddress;
            }

            var ret = "";
            for (var i = 0; i != 4; i++)
            {
                int cnt = 0;

                // Counts the leading '0' characters of this part.
                for (var j = 0; j != rows[i].Length; j++)
                {
                    if (rows[i][j] != '0')
                    {
                        break;
                    }
                    cnt++;
                }

                if (cnt != 0)
                {
                    // Example: "007" gives cnt 2, so Remove(0, 2) leaves "7". Only '0' is
                    // stripped, so any other characters pass through for the parser to reject.
                    if (cnt == rows[i].Length)
                    {
                        // 数値が"0"だった場合
                        ret += '0';
                    }
                    else
                    {
                        // 先行の"0"を取り除く
                        ret += rows[i].Remove(0, cnt);
                    }
                }
                else
                {
                    ret += rows[i];
                }

                if (i != 3)
                {
                    ret += '.';
                }
            }

            return ret;
        }
    }
}
