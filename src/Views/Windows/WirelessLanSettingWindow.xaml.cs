/*
 * Lets the user pick a scanned wireless network or type an SSID, and enter a password. Choosing a
 * list entry copies its SSID into the text box. On confirmation the window sets SSID, Password and
 * Confirmed and then closes. The caller should read SSID and Password only when Confirmed is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// WirelessLanSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class WirelessLanSettingWindow : Window
    {
        public string SSID { get; private set; }
        public string Password { get; private set; }
        public bool Confirmed { get; private set; } = false;

        public WirelessLanSettingWindow(List<WifiInfo> wifis)
        {
            InitializeComponent();
            // The list binds to a copy of the scanned networks, so changes to the caller's list do
            // not show here.
            this.WifiList.DataContext = new ObservableCollection<WifiInfo>(wifis);
        }

        private void WifiSSIDSelection_Changed(object sender, RoutedEventArgs args)
        {
            object selectedItem = this.WifiList.SelectedItem;
            if (selectedItem == null)
            {
                return;
            }
            WifiInfo info = selectedItem as WifiInfo;
            this.WifiSSIDText.Text = info.SSID;
        }

        private void ExecuteSettingWifiButton_Click(object sender, RoutedEventArgs args)
        {
            var selectedItem = this.WifiList.SelectedItem;
            // Confirmation needs either a selected network or typed SSID text.
            if (selectedItem == null && String.IsNullOrEmpty(this.WifiSSIDText.Text))
            {
                MessageBox.Show("設定するSSIDを選択するか直接入力してください。");
                return;
            }
            if (String.IsNullOrEmpty(this.WifiPasswordText.Text))
            {
                // An empty password is allowed only after a Yes answer. No keeps the window open
                // and leaves Confirmed false.
                if (MessageBox.Show("Wifiのパスワードは無しでよろしいですか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    MessageBox.Show("パスワード入力後、再度「設定する」を押してください");
                    return;
                }
                this.Password = "";
            }
            else
            {
                this.Password = this.WifiPasswordText.Text;
            }

            // Picking a network fills the text box, so an edited text box wins over the list.
            if (selectedItem != null && String.IsNullOrEmpty(this.WifiSSIDText.Text))
            {
                this.SSID = (selectedItem as WifiInfo).SSID;
            }
            else
            {
                this.SSID = this.WifiSSIDText.Text;
            }

            // Set only on this path, so closing the window any other way leaves Confirmed false.
            this.Confirmed = true;
            this.Close();
        }
    }
}
