/*
 * Lets the user edit the network settings of several devices in a data grid and apply them. The
 * constructor wraps each Device in an IPSetting row bound to settingData. Pressing update runs
 * ValidateSettings and asks for confirmation. UpdateNetworkSetting then sends each edited device
 * either a DHCP switch or a static address set, using one service chosen from the first row's
 * vendor, and reports results by serial. While applying, the grid and button are disabled and
 * IgnoreClose makes Window_Closing cancel any close; both are reset before the window closes
 * itself.
 */
using NLog;
using JalveRen.Constants;
using JalveRen.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalveRen.Services;
using JalveRen.Utils.Worklog;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// IPSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class IPSettingWindow : Window
    {
        private static NLog.Logger LOGGER = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Grid column positions of the five address fields. SetFocus uses them to point at a
        /// failed field, and the edit guard uses them to block these columns on DHCP rows.
        /// </summary>
        private static int INDEX_IPADDRESS = 2;
        private static int INDEX_SUBNETMASK = 3;
        private static int INDEX_DEFAULTGATEWAY = 4;
        private static int INDEX_PRIMARYDNS = 5;
        private static int INDEX_SECONDARYDNS = 6;

        /// <summary>
        /// OnClosingイベントの閉じキャンセルフラグ プロパティ
        /// </summary>
        private bool IgnoreClose { get; set; }

        /// <summary>
        /// IPSettingが格納するObservableCollection
        /// </summary>
        ObservableCollection<IPSetting> settings;

        /// <summary>
        /// Validate判定フラグ
        /// </summary>
        bool isManualCommit = false;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="devices">Deviceリストの参照</param>
        public IPSettingWindow(List<Device> devices)
        {
            this.InitializeComponent();

            // Rows are added in the order of the given list, and ValidateSettings counts rows in
            // this same order when it passes an index to SetFocus.
            this.settings = new ObservableCollection<IPSetting>();

            foreach (var d in devices)
            {
                this.settings.Add(new IPSetting(d));
            }

            this.settingData.ItemsSource = this.settings;

            IgnoreClose = false;
        }

        #region Callback

        /// <summary>
        /// UpdateButton が押された時のコールバック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        async private void UpdateButton_Click(object sender, RoutedEventArgs args)
        {
            // A failed validation has already shown a message and focused the field, so the
            // handler just stops.
            if (!ValidateSettings())
            {
                return;
            }

            if (MessageBox.Show("変更した設定を適用しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            var progress = new ProgressWindow(this, "設定を適用しています");

            progress.Start();

            try
            {
                // IgnoreClose is raised before the await so the window cannot be closed while
                // device calls are running.
                IgnoreClose = true;
                updateButton.IsEnabled = false;
                settingData.IsEnabled = false;

                // 設定を適用する
                await UpdateNetworkSetting(progress);

            }
            catch (Exception e)
            {
                // Errors escaping UpdateNetworkSetting are only logged; the finally block still
                // restores the controls and closes the window.
                LOGGER.Error(e, "Exception");
            }
            finally
            {
                progress.Finish();

                // IgnoreClose must be cleared before Close, otherwise Window_Closing would cancel
                // this close too. The window closes after every attempt, whether it succeeded or
                // not.
                IgnoreClose = false;
                updateButton.IsEnabled = true;
                settingData.IsEnabled = true;

                Close();
            }
        }

        /// <summary>
        /// 入力した値のバリデートを行う
        /// true OK
        /// false NG
        /// </summary>
        /// <returns></returns>
        private bool ValidateSettings()
        {
            //値の変更があるかどうか
            bool isEdited = false;

            // Rows are walked in order, and checking stops at the first bad field of an edited
            // row, which is focused and reported. Unedited rows are skipped even if their fields
            // are invalid. False is also returned when no row is edited at all.
            int rowIndex = 0;
            //N-DHCP && IPaddress、サブネットマスク、デフォルトゲイトウェイの入力が無い
            //N-DHCP && IPaddress、サブネットマスク、デフォルトゲイトウェイが正しくない
            //Y-DHCP && SubnetMask、DefaultGatewayが空でない
            foreach (var item in settings)
            {
                if (item.IsEdited)
                {
                    isEdited = true;
                    if (item.DHCP == true)
                    {
                        //DHCP方式の時は、IPアドレス、サブネットマスク、デフォルトゲートウェイ、DNSが空であることを確認する
                        if (string.IsNullOrEmpty(item.IPAddress) == false)
                        {
                            SetFocus(rowIndex, INDEX_IPADDRESS);
                            MessageBox.Show("DHCPではIPアドレスの入力は不要です。");
                            return false;
                        }

                        if (string.IsNullOrEmpty(item.SubnetMask) == false)
                        {
                            SetFocus(rowIndex, INDEX_SUBNETMASK);
                            MessageBox.Show("DHCPではサブネットマスクの入力は不要です。");
                            return false;
                        }

                        if (string.IsNullOrEmpty(item.DefaultGateway) == false)
                        {
                            SetFocus(rowIndex, INDEX_DEFAULTGATEWAY);
                            MessageBox.Show("DHCPではデフォルトゲートウェイの入力は不要です。");
                            return false;
                        }

                        if (string.IsNullOrEmpty(item.PrimaryDNS) == false)
                        {
                            SetFocus(rowIndex, INDEX_PRIMARYDNS);
                            MessageBox.Show("DHCPではプライマリDNSの入力は不要です。");
                            return false;
                        }

                        if (string.IsNullOrEmpty(item.SecondaryDNS) == false)
                        {
                            SetFocus(rowIndex, INDEX_SECONDARYDNS);
                            MessageBox.Show("DHCPではセカンダリDNSの入力は不要です。");
                            return false;
                        }

                    }
                    else
                    {
                        if (!IsValidIP(item.IPAddress))
                        {
                            MessageBox.Show("IPアドレスが不正です。");
                            SetFocus(rowIndex, INDEX_IPADDRESS);
                            return false;
                        }

                        if (!IsValidIP(item.SubnetMask))
                        {
                            SetFocus(rowIndex, INDEX_SUBNETMASK);
                            MessageBox.Show("サブネットマスクが不正です。");
                            return false;
                        }

                        if (!IsValidIP(item.DefaultGateway))
                        {
                            SetFocus(rowIndex, INDEX_DEFAULTGATEWAY);
                            MessageBox.Show("デフォルトゲートウェイが不正です。");
                            return false;
                        }

                        if (!IsValidIP(item.PrimaryDNS))
                        {
                            SetFocus(rowIndex, INDEX_PRIMARYDNS);
                            MessageBox.Show("プライマリDNSが不正です。");
                            return false;
                        }

                        if (!IsValidIP(item.SecondaryDNS))
                        {
                            SetFocus(rowIndex, INDEX_SECONDARYDNS);
                            MessageBox.Show("セカンダリDNSが不正です。");
                            return false;
                        }
                    }
                }

                // The index advances for every row, edited or not, so it stays aligned with the
                // grid row passed to SetFocus.
                rowIndex++;
            }

            //1つも変更が無い場合
            if (!isEdited)
            {
                MessageBox.Show("ネットワーク設定に変更がありません。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 変更されたネットワーク設定を各カメラに適用する
        /// </summary>
        /// <returns></returns>
        private async Task<bool> UpdateNetworkSetting(ProgressWindow progress)
        {
            var okSerials = new List<string>();
            var ngSerials = new List<string>();

            // The first row's vendor chooses the service used for every row and also the wording
            // of the closing message.
            var vendor = settings[0].DeviceData.DeviceInfo.Vendor;

            var service = DeviceServiceFactory.Factory(vendor);

            foreach (var item in settings)
            {
                if (item.IsEdited)
                {
                    // Each edited row is applied on its own. An exception is logged and counts the
                    // row as failed, and the loop then continues with the next row.
                    var isOK = false;
                    try
                    {
                        progress.SetMessage(string.Format("設定を適用しています : {0}", item.Serial));

                        if (item.DHCP)
                        {
                            isOK = await service.SetDHCPEnable(item.DeviceData);
                        }
                        else
                        {
                            var ipAddr = IPAddress.Parse(trimHeadZero(item.IPAddress));
                            var subnetMask = IPAddress.Parse(trimHeadZero(item.SubnetMask));
                            var gateway = IPAddress.Parse(trimHeadZero(item.DefaultGateway));
                            var dns = IPAddress.Parse(trimHeadZero(item.PrimaryDNS));
                            var secondDns = IPAddress.Parse(trimHeadZero(item.SecondaryDNS));
                            isOK = await service.SetIPAddress(item.DeviceData, ipAddr, subnetMask, gateway, dns, secondDns);
                        }
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error(e, "Exception {0}", item.Serial);
                    }

                    // Only successful rows are written to the work log.
                    if (isOK)
                    {
                        WorklogManager.GetInstance().Logging(item.DeviceData, WorklogManager.FormatSelect.IPSetting);
                        okSerials.Add(item.Serial);
                    }
                    else
                    {
                        ngSerials.Add(item.Serial);
                    }
                }
            }

            // With no failures, the message lists the configured serials and asks the user to
            // search for the cameras again, and for one vendor it also mentions an automatic
            // restart. Otherwise an error box lists successes and failures separately.
            if (ngSerials.Count == 0)
            {
                var okMessages = new List<string>();
                okMessages.Add("以下のカメラに設定を行いました。");
                if (vendor == DeviceVendor.CANON)
                {
                    okMessages.Add("自動で再起動が行われます。追加で作業を行う場合は再起動後、カメラを再検索してください。");
                }
                else
                {
                    okMessages.Add("設定によりIPアドレスが変わっているため、追加で作業を行う場合はカメラを再検索してください。");
                }
                okMessages.Add("");
                okMessages.AddRange(okSerials);

                MessageBox.Show(string.Join(Environment.NewLine, okMessages));
            }
            else
            {
                var ngMessages = new List<string>();
                ngMessages.Add("設定に失敗したカメラがあります。");
                ngMessages.Add("");
                ngMessages.Add("[成功]");
                ngMessages.AddRange(okSerials);
                ngMessages.Add("");
                ngMessages.Add("[失敗]");
                ngMessages.AddRange(ngSerials);

                if (vendor == DeviceVendor.CANON)
                {
                    ngMessages.Add("成功したカメラは自動で再起動が行われます。追加で作業を行う場合は再起動後、カメラを再検索してください。");
                }

                MessageBox.Show(string.Join(Environment.NewLine, ngMessages), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The grid re-reads its rows. The method always returns true; callers learn the
            // outcome only through the message boxes.
            settingData.Items.Refresh();
            return true;
        }

        /// <summary>
        /// Selects the row, scrolls it into view, moves the current cell to the given column and
        /// opens it for editing, so the user lands on the offending field.
        /// </summary>
        private void SetFocus(int row, int column)
        {
            var item = this.settingData.Items[row];
            this.settingData.SelectedItem = item;
            this.settingData.ScrollIntoView(item);
            this.settingData.CurrentCell = new DataGridCellInfo(item, this.settingData.Columns[column]);
            this.settingData.BeginEdit();
        }

        /// <summary>
        /// 渡されたIPアドレスの正当性チェックを行う
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private bool IsValidIP(string str)
        {
            if (string.IsNullOrEmpty(str)) { return false; }
            //ドットでIPの数値列を分割
            var items = str.Split('.');
            if (items.Length != 4) { return false; }
            //分割した項目ごとに数値判定処理を行う
            byte parsed = 0;
            //分割した項目に数値じゃないものがあった
            if (!items.All(r => byte.TryParse(r, out parsed))) { return false; }

            IPAddress address = null;
            //IPとして使用可能は文字列かどうか
            return IPAddress.TryParse(str, out address);
        }

        #endregion

        /// <summary>
        /// 編集完了時に自動でValidate判定を行う
        /// CommitEdit を呼び出すと無限ループになるのでフラグ操作を行う
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void settingData_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CommitEdit raises CellEditEnding again, and the flag makes that nested call do
            // nothing. This commits the row once, so edited text reaches the IPSetting row and its
            // IsEdited notice as soon as a cell edit ends.
            if (!isManualCommit)
            {
                isManualCommit = true;
                //Validateを行うためにCommitする
                settingData.CommitEdit(DataGridEditingUnit.Row, true);
                isManualCommit = false;
            }
        }

        private void settingData_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            IPSetting selectedItem = e.Row.Item as IPSetting;
            DataGridColumn column = e.Column;
            // On DHCP rows, an edit of any of the five address columns is refused with a message
            // and cancelled, which keeps those fields empty as ValidateSettings requires.
            if (selectedItem.DHCP == true)
            {
                if (column.DisplayIndex == INDEX_IPADDRESS ||
                    column.DisplayIndex == INDEX_SUBNETMASK ||
                    column.DisplayIndex == INDEX_DEFAULTGATEWAY ||
                    column.DisplayIndex == INDEX_PRIMARYDNS ||
                    column.DisplayIndex == INDEX_SECONDARYDNS)
                {
                    MessageBox.Show("DHCPを利用する場合は入力できません。");
                    this.settingData.CancelEdit();
                }
            }
        }

        /// <summary>
        /// アドレス行の先行ゼロを省いた文字列を返します
        /// "010.050.0.1"の場合、"10.50.0.1"を返す
        /// </summary>
        /// <param name="ipAddress"></param>
        private string trimHeadZero(string ipAddress)
        {
            // Null or empty input gives null. The loop expects exactly four parts, which
            // ValidateSettings guarantees for static rows.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return null;
            }

            var rows = ipAddress.Split('.');

            var ret = "";
            for (var i = 0; i != 4; i++)
            {
                // cnt counts the leading '0' characters of a part. All zeros ("000") collapse to
                // "0", otherwise the zeros are removed ("050" gives "50"), and a part with no
                // leading zero is copied unchanged.
                int cnt = 0;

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

                // A dot follows each of the first three parts only.
                if (i != 3)
                {
                    ret += '.';
                }
            }

            return ret;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels every close request while IgnoreClose is set during applying.
            e.Cancel = IgnoreClose;
        }
    }
}
