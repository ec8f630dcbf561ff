/*
 * Lists device groups from EvvoniaService when the window loads and lets the user pick one. OK
 * stores the chosen group in SelectedDeviceGroup and closes the window. Cancel, or closing the
 * window any other way, leaves it null. The caller therefore reads SelectedDeviceGroup after the
 * window has closed.
 */
using System.Collections.Generic;
using System.Windows;
using JalveRen.Models;
using JalveRen.Services;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// DeviceGroupWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DeviceGroupWindow : Window
    {
        public DeviceGroup SelectedDeviceGroup { get; private set; }

        public DeviceGroupWindow()
        {
            InitializeComponent();
            this.Loaded += (s, e) =>
            {
                LoadDeviceGroups();
            };
        }

        async void LoadDeviceGroups()
        {
            // The window stays disabled while the list loads, so OK cannot be pressed against an
            // empty list. The finally block re-enables it on every path, including the early
            // return when the fetch fails.
            this.IsEnabled = false;
            try
            {
                List<DeviceGroup> groups = await EvvoniaService.GetDeviceGroups();
                // A null list means the groups could not be fetched. The list is then left unset,
                // so OK can only show the "select a group" prompt.
                if (groups == null)
                {
                    MessageBox.Show("デバイスグループ一覧を取得できませんでした。");
                    return;
                }
                DeviceGroupList.ItemsSource = groups;
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs args)
        {
            var group = DeviceGroupList.SelectedItem as DeviceGroup;
            if (group == null)
            {
                MessageBox.Show("デバイスグループを選択してください。");
                return;
            }
            SelectedDeviceGroup = group;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs args)
        {
            SelectedDeviceGroup = null;
            this.Close();
        }
    }
}
