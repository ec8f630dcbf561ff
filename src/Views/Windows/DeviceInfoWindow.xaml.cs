/*
 * Fills a read-only window with one device's identity, firmware, network, password, application
 * and server-registration details. A caller creates the window and then calls SetDevice, which
 * copies values from the Device into named controls and collapses or reveals labels and panels
 * according to DeviceInfo.Vendor. When DeviceInfo is null, only the address, serial and model are
 * filled. Three vendor values get their own branches, and every other vendor takes the general
 * branches.
 */
using NLog;
using JalveRen.Constants;
using JalveRen.Models;
using System.Windows;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// DeviceInfoWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DeviceInfoWindow : Window
    {
        private Device device = null;

        public DeviceInfoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Turns a possibly null field into display text: null gives an empty string and anything
        /// else gives its ToString result, so a missing version leaves the box empty instead of
        /// throwing.
        /// </summary>
        private static string ToStringOrEmpty(object o)
        {
            if (null == o)
            {
                return "";
            }
            return o.ToString();
        }

        /// <summary>
        /// 設定対象デバイスを指定
        /// </summary>
        /// <param name="device"></param>
        public void SetDevice(Device device)
        {
            this.device = device;

            IPAddressText.Text = device.IPAddress;
            SerialText.Text = device.Serial;
            ModelNameText.Text = device.ModelName;
            // Starts hidden. Only the branch for the vendor whose settings carry SD card fields
            // shows it again, so every other vendor keeps it collapsed.
            SupportSDPanel.Visibility = Visibility.Collapsed;

            if (device.DeviceInfo != null)
            {
                FirmwareVersionText.Text = ToStringOrEmpty(device.DeviceInfo.FirmwareVersion);

                // The first vendor branch hides architecture and development version entirely. The
                // second reuses the development-version row to show the build number under its own
                // label. All other vendors show architecture and development version with the
                // standard label.
                if (device.DeviceInfo.Vendor == DeviceVendor.VIVOTEK)
                {
                    ArchitectureTextLabel.Visibility = Visibility.Collapsed;
                    ArchitectureText.Visibility = Visibility.Collapsed;
                    DevelopmentVersionTextLabel.Visibility = Visibility.Collapsed;
                    DevelopmentVersionText.Visibility = Visibility.Collapsed;
                }
                else if (device.DeviceInfo.Vendor == DeviceVendor.CANON)
                {
                    ArchitectureTextLabel.Visibility = Visibility.Collapsed;
                    ArchitectureText.Visibility = Visibility.Collapsed;
                    DevelopmentVersionTextLabel.Text = "ビルド番号";
                    DevelopmentVersionText.Text = ToStringOrEmpty(device.DeviceInfo.BuildNumber);
                }
                else
                {
                    ArchitectureText.Text = ToStringOrEmpty(device.DeviceInfo.Architecture);
                    // The label is set explicitly here because the build-number branch can relabel
                    // the same control.
                    DevelopmentVersionTextLabel.Text = "開発バージョン";
                    DevelopmentVersionText.Text = ToStringOrEmpty(device.DeviceInfo.DevelopmentVersion);
                }
                // Collapsed here and reopened only in the SD-card vendor branch below, which is
                // also the only branch that fills the client status text.
                EvvoniaClientStatusPanel.Visibility = Visibility.Collapsed;

                // Timezone, frequency and exposure are handled per vendor. The build-number vendor
                // hides all three, the SD-card vendor shows timezone and frequency only, and every
                // other vendor shows all three.
                if (device.DeviceInfo.Vendor == DeviceVendor.CANON)
                {
                    TimeZoneLabel.Visibility = Visibility.Collapsed;
                    TimezoneText.Visibility = Visibility.Collapsed;
                    FrequencyLabel.Visibility = Visibility.Collapsed;
                    FrequencyText.Visibility = Visibility.Collapsed;
                    ExposureLabel.Visibility = Visibility.Collapsed;
                    ExposureText.Visibility = Visibility.Collapsed;
                }
                else if (device.DeviceInfo.Vendor == DeviceVendor.IPRO)
                {
                    // DeviceInfo is cast to reach the SD card, root password and client status
                    // fields that only this settings type has.
                    var iProSetting = device.DeviceInfo as IProDeviceSetting;
                    TimezoneText.Text = device.DeviceInfo.TimeZone;
                    FrequencyText.Text = device.DeviceInfo.Frequency;
                    ExposureLabel.Visibility = Visibility.Collapsed;
                    ExposureText.Visibility = Visibility.Collapsed;
                    DevelopmentVersionTextPanel.Visibility = Visibility.Collapsed;

                    SupportSDPanel.Visibility = Visibility.Visible;
                    EvvoniaAgentVersionPanel.Visibility = Visibility.Collapsed;
                    EvvoniaClientStatusPanel.Visibility = Visibility.Visible;
                    // SDカード対応状況
                    switch (iProSetting.SupportSDCard)
                    {
                        case IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_UNKNOWN:
                            SupportSDCardText.Text = "不明";
                            break;
                        case IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_NOT_SUPPORT:
                            SupportSDCardText.Text = "非対応";
                            break;
                        case IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_DISABLE:
                            SupportSDCardText.Text = "OFF";
                            break;
                        // SD enabled with extension mode on: a positive total size gives "ON :
                        // remaining/totalMB" (remaining 512, total 1024 reads "ON : 512/1024MB"),
                        // and a total of 0 or less reads as not detected. With extension mode off,
                        // a fixed extension-off label is shown instead.
                        case IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_ENABLE:
                            // 拡張モードチェックボックスがOFFならON表示はしない
                            if (iProSetting.SDCardExtMode)
                            {
                                SupportSDCardText.Text = iProSetting.SDCardTotalSize > 0 ? string.Format("ON : {0}/{1}MB", iProSetting.SDCardRemainSize, iProSetting.SDCardTotalSize) 
                                    : "ON : 未検出";
                            }
                            else
                            {
                                SupportSDCardText.Text = "拡張モードOFF";
                            }
                            break;
                    }
                }
                else
                {
                    TimezoneText.Text = device.DeviceInfo.TimeZone;
                    FrequencyText.Text = device.DeviceInfo.Frequency;
                    ExposureText.Text = device.DeviceInfo.Exposure;
                }

                // The generic password state is written first. For the SD-card vendor it is then
                // overwritten when the root password is not initialized, so that message takes
                // priority.
                PasswordChangedText.Text = device.DeviceInfo.PasswordChanged ? "設定済み" : "未設定";
                if (device.DeviceInfo.Vendor == DeviceVendor.IPRO
                    && (device.DeviceInfo as IProDeviceSetting).InitializedRootPassword == false)
                {
                    PasswordChangedText.Text = "rootアカウント未設定";
                }

                IPSettingText.Text = device.DeviceInfo.BootProtoDescription;
                // With DHCP, the static-address boxes are blanked instead of showing stored
                // values.
                if (device.DeviceInfo.BootProtoValue == BootProto.DHCP)
                {
                    FixedIPAddressText.Text = "";
                    SubnetMaskText.Text = "";
                    DefaultGWText.Text = "";
                    PrimaryDNSText.Text = "";
                    SecondaryDNSText.Text = "";
                }
                else
                {
                    FixedIPAddressText.Text = device.DeviceInfo.IP;
                    SubnetMaskText.Text = device.DeviceInfo.SubnetMask;
                    DefaultGWText.Text = device.DeviceInfo.DefaultGateway;
                    PrimaryDNSText.Text = device.DeviceInfo.PrimaryDNS;
                    SecondaryDNSText.Text = device.DeviceInfo.SecondaryDNS; ;
                }

                // The application group is hidden for the build-number vendor. The SD-card vendor
                // shows the client version and a status, where only the exact string "running"
                // counts as running and anything else shows as stopped. Other vendors show agent
                // and client versions.
                if (device.DeviceInfo.Vendor == DeviceVendor.CANON)
                {
                    ApplicationGroupBox.Visibility = Visibility.Collapsed;
                }
                else if (device.DeviceInfo.Vendor == DeviceVendor.IPRO)
                {
                    var iProSetting = device.DeviceInfo as IProDeviceSetting;
                    var statusText = "停止";
                    if (iProSetting.EvvoniaClientStatus == "running")
                    {
                        statusText = "動作中";
                    }
                    EvvoniaClientVersionText.Text = iProSetting.EvvoniaClientVersion;
                    EvvoniaClientStatusText.Text = statusText;
                }
                else
                {
                    EvvoniaAgentVersionText.Text = device.DeviceInfo.EvvoniaAgentVersion;
                    EvvoniaClientVersionText.Text = device.DeviceInfo.EvvoniaClientVersion;
                }
                // ServerInfo is read on every path that has DeviceInfo, so it has to be set
                // whenever DeviceInfo is.
                IsSerialRegisterdText.Text = device.ServerInfo.SerialRegisterd ? "登録済み" : "未登録";
                IsActivatedText.Text = device.ServerInfo.IsActivated ? "設定済み" : "未設定";
                //Permission将来的には各クラウドごとにあるかもしれないが現状は登録されているかどうか
                HasPermissionText.Text = device.ServerInfo.Permission ? "あり" : "なし";
            }
        }
    }
}
