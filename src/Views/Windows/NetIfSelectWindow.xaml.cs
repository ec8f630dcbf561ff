/*
 * Lets the user pick one network interface from the service's list and writes the choice back to
 * that shared service. OK stores the selected row in SelectedInterface and Cancel stores null, so
 * the caller reads the result from the service after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using JalveRen.Services;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// NetIfSelectWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class NetIfSelectWindow : Window
    {

        private NetworkInterfaceService netIfservice;

        public NetIfSelectWindow(NetworkInterfaceService service)
        {
            this.InitializeComponent();

            this.netIfservice = service;

            settingData.ItemsSource = netIfservice.InterfaceList;
            settingData.SelectionMode = DataGridSelectionMode.Single;

            // The OK button is enabled on the first selection change and never disabled again, so
            // the click handler rechecks the selection count.
            OKButton.IsEnabled = false;
            settingData.SelectedCellsChanged += (object sender, SelectedCellsChangedEventArgs args) =>
            {
                OKButton.IsEnabled = true;
            };

        }

        private void OKButton_Click(object sender, RoutedEventArgs args)
        {
            if (settingData.SelectedItems.Count == 1)
            {
                netIfservice.SelectedInterface = settingData.SelectedItem as NetworkInterfaceInfo;
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs args)
        {
            netIfservice.SelectedInterface = null;
            this.Close();
        }
    }
}
