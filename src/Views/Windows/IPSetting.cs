/*
 * Wraps one Device as an editable row of network settings for a data grid and tracks whether the
 * edited values differ from what the device reported. The constructor copies the serial and
 * derives the DHCP flag from DeviceInfo.BootProtoValue. The DHCP setter then blanks or reloads the
 * five address fields. Each field setter raises a change notice for IsEdited so bound views
 * re-read it. IsEdited compares current values with DeviceData.DeviceInfo on every read rather
 * than storing a flag.
 */
using NLog;
using JalveRen.Constants;
using JalveRen.Models;
using System.Windows;
using System.ComponentModel;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// Pairs a display label with a boolean choice.
    /// </summary>
    class BoolComboItem
    {
        public string Label { get; set; }
        public bool Value { get; set; }
    }

    class IPSetting : INotifyPropertyChanged
    {
        public Device DeviceData { get; set; }

        /// <summary>
        /// Defaults to true, so a new row counts as DHCP until the constructor sets it from the
        /// device.
        /// </summary>
        private bool _dhcp = true;
        public bool DHCP
        {
            get { return _dhcp; }
            set
            {
                // Switching to DHCP clears the five address fields. Switching away reloads them
                // from the device's stored values, so turning DHCP off restores the device's
                // static settings rather than leaving an empty form.
                _dhcp = value;
                if (_dhcp)
                {
                    _ipaddress = "";
                    _subnetmask = "";
                    _defaultgateway = "";
                    _primarydns = "";
                    _secondarydns = "";
                }
                else
                {
                    _ipaddress = DeviceData.DeviceInfo.IP;
                    _subnetmask = DeviceData.DeviceInfo.SubnetMask;
                    _defaultgateway = DeviceData.DeviceInfo.DefaultGateway;
                    _primarydns = DeviceData.DeviceInfo.PrimaryDNS;
                    _secondarydns = DeviceData.DeviceInfo.SecondaryDNS;
                }
                // The backing fields are written directly above, so the notices are raised here in
                // one batch: one for each of the five fields plus IsEdited.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IPAddress)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubnetMask)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultGateway)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrimaryDNS)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryDNS)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
            }
        }

        private string _ipaddress = "";
        public string IPAddress
        {
            get { return _ipaddress; }
            set
            {
                // Each address setter stores the text without checking it and only notifies
                // IsEdited; the window validates the values before applying them.
                _ipaddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
            }
        }

        private string _subnetmask = "";
        public string SubnetMask
        {
            get { return _subnetmask; }
            set
            {
                _subnetmask = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
            }
        }

        private string _defaultgateway = "";
        public string DefaultGateway
        {
            get { return _defaultgateway; }
            set
            {
                _defaultgateway = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
            }
        }

        private string _primarydns = "";
        public string PrimaryDNS
        {
            get { return _primarydns; }
            set
            {
                _primarydns = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
            }
        }

        private string _secondarydns = "";
        public string SecondaryDNS
        {
            get { return _secondarydns; }
            set
            {
                _secondarydns = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
            }
        }

        // NOTE: DeviceMgrのmDNS検索では、Deviceクラス中にシリアルはなく、取得するにはテストコマンドが必要
        // IPアドレス固定化は、PingとシリアルチェックをWeb Aasによる検索に依存するので、最初にシリアルだけ読み込んでおいて、IPアトレス以外が
        // DHCP化しているならそのIPアドレスでDHCP化できるようにしておく（そうでないなら、固定IPアドレスフィールドなので、IPアドレス指定となるのでOK)
        public string Serial { get; set; } = "";

        public IPSetting(Device device)
        {
            // DeviceData is assigned first because the DHCP setter reads it when the device is not
            // on DHCP.
            this.DeviceData = device;
            // NOTE: PropertyChanged らのハンドリングは不要
            this.Serial = device.Serial;
            this.DHCP = this.DeviceData.DeviceInfo.BootProtoValue == BootProto.DHCP;
            if (!this.DHCP)
            {
                this.IPAddress = this.DeviceData.DeviceInfo.IP;
                this.SubnetMask = this.DeviceData.DeviceInfo.SubnetMask;
                this.DefaultGateway = this.DeviceData.DeviceInfo.DefaultGateway;
                this.PrimaryDNS = this.DeviceData.DeviceInfo.PrimaryDNS;
                this.SecondaryDNS = this.DeviceData.DeviceInfo.SecondaryDNS;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsEdited
        {
            get
            {
                // ブートプロトコルが変わっていないなら
                if (((this.DeviceData.DeviceInfo.BootProtoValue == BootProto.DHCP) == this.DHCP)
                    && (
                       // ブートプロトコルがDHCPなら、変更はない
                       this.DHCP
                       // ブートプロトコルがDHCPではないなら、各フィールドがオリジナルのデータと等しいなら
                       || ((DeviceData.DeviceInfo.IP == this.IPAddress)
                            && (DeviceData.DeviceInfo.SubnetMask == this.SubnetMask)
                            && (DeviceData.DeviceInfo.DefaultGateway == this.DefaultGateway)
                            && (DeviceData.DeviceInfo.PrimaryDNS == this.PrimaryDNS)
                            && (DeviceData.DeviceInfo.SecondaryDNS == this.SecondaryDNS))
                        )
                    )
                {
                    // 編集されていない
                    return false;
                }
                else
                {
                    // 編集されている
                    return true;
                }
            }
        } // プロパティ終わり
    }
}
