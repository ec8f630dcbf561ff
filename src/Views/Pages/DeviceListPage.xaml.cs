using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Views.Windows;

namespace JalveRen.Views.Pages
{
    /// <summary>
    /// DeviceListPage.xaml の相互作用ロジック
    /// </summary>
    public partial class DeviceListPage : Page
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        private readonly ObservableCollection<DeviceRow> rows = new ObservableCollection<DeviceRow>();

        private readonly NetworkInterfaceService netIfService = new NetworkInterfaceService();

        /// <summary>
        /// Maker of the cameras in the list: the one chosen when the list was filled.
        /// </summary>
        private DeviceVendor listVendor;

        /// <summary>
        /// The shipment or automatic IP setting while it runs.
        /// </summary>
        private AsyncShipmentService runningService;

        /// <summary>
        /// Checks once a second whether the automatic IP setting has used up its file.
        /// </summary>
        private readonly DispatcherTimer finishTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public DeviceListPage()
        {
            InitializeComponent();
            VendorComboBox.ItemsSource = Enum.GetValues(typeof(DeviceVendor));
            VendorComboBox.SelectedIndex = 0;
            DeviceGrid.ItemsSource = rows;
            // Until an interface is chosen, discovery uses every interface found here.
            netIfService.DiscoverInterface();
            finishTimer.Tick += FinishTimer_Tick;
        }

        private DeviceVendor SelectedVendor
        {
            get { return (DeviceVendor)VendorComboBox.SelectedItem; }
        }

        private Window OwnerWindow
        {
            get { return Window.GetWindow(this); }
        }

        #region Search

        private void NetIfButton_Click(object sender, RoutedEventArgs args)
        {
            SelectNetIf();
        }

        private void SelectNetIf()
        {
            netIfService.DiscoverInterface();
            var window = new NetIfSelectWindow(netIfService);
            window.Owner = OwnerWindow;
            window.ShowDialog();
            var selected = netIfService.SelectedInterface;
            NetIfText.Text = selected == null ? "" : string.Format("{0} ({1})", selected.Name, selected.IPAddress);
        }

        private async void SearchButton_Click(object sender, RoutedEventArgs args)
        {
            await Search(async service => DeviceListLogic.InSelectedNetwork(await service.DiscoverDevices(), netIfService));
        }

        private async void SearchAddressButton_Click(object sender, RoutedEventArgs args)
        {
            var address = AddressTextBox.Text.Trim();
            if (address.Length == 0)
            {
                MessageBox.Show("IPアドレスを入力してください。");
                return;
            }
            await Search(async service =>
            {
                var device = await service.DiscoverDeviceWithAddress(address);
                return device == null ? new List<Device>() : new List<Device> { device };
            });
        }

        private async Task Search(Func<DeviceServiceBase, Task<List<Device>>> discover)
        {
            var vendor = SelectedVendor;
            var service = DeviceServiceFactory.Factory(vendor);
            var progress = new ProgressWindow(OwnerWindow, "カメラを検索しています");
            service.ProgressHandler = (sender, percent) => Dispatcher.InvokeAsync(() => progress.SetMessage(string.Format("カメラを検索しています : {0}%", percent)));
            progress.Start();
            var devices = await Call(() => discover(service));
            progress.Finish();
            if (devices == null)
            {
                MessageBox.Show("カメラの検索に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            await ShowDevices(vendor, service, devices);
            if (devices.Count == 0)
            {
                MessageBox.Show("カメラが見つかりませんでした。");
            }
        }

        private async Task ShowDevices(DeviceVendor vendor, DeviceServiceBase service, List<Device> devices)
        {
            rows.Clear();
            listVendor = vendor;
            foreach (var device in devices)
            {
                // Forbidden until CheckDeviceInfo has read the camera, as the shipment marks new cameras.
                device.DeviceInfo = Device.DeviceSetting.CreateForbidden();
                device.ServerInfo = Device.ServerSetting.CreateNotFound();
                rows.Add(new DeviceRow(device, "確認中"));
            }
            IsEnabled = false;
            try
            {
                foreach (var row in rows.ToList())
                {
                    await CheckDevice(row, service);
                }
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private async Task CheckDevice(DeviceRow row, DeviceServiceBase service)
        {
            try
            {
                row.StateText = "確認 : " + await service.CheckDeviceInfo(row.Device);
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "CheckDeviceInfo {0}", row.Device.Serial);
                row.StateText = "確認 : エラー " + e.Message;
            }
        }

        #endregion

        #region Device jobs

        private void DeviceInfoButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(true, false);
            if (devices == null)
            {
                return;
            }
            var window = new DeviceInfoWindow();
            window.Owner = OwnerWindow;
            window.SetDevice(devices[0]);
            window.ShowDialog();
        }

        private void IPSettingButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null)
            {
                return;
            }
            // The window sets the cameras itself and reports the result.
            var window = new IPSettingWindow(devices);
            window.Owner = OwnerWindow;
            window.ShowDialog();
        }

        private async void NetworkSettingButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(true);
            if (devices == null)
            {
                return;
            }
            var window = new NetworkSettingWindow();
            window.Owner = OwnerWindow;
            window.SetCurrentConfig(devices[0]);
            window.ShowDialog();
            if (!window.Confirmed)
            {
                return;
            }
            await RunJob(devices, "ネットワーク設定", async (service, device, progress) =>
            {
                bool ok;
                if (window.SettingType == BootProto.DHCP)
                {
                    ok = await service.SetDHCPEnable(device);
                }
                else
                {
                    ok = await service.SetIPAddress(device, window.IP, window.SubnetMask, window.DefaultGateway, window.PrimaryDNS, window.SecondaryDNS);
                }
                return ok ? "成功" : "失敗";
            });
        }

        private async void DeviceSettingButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null)
            {
                return;
            }
            var window = new DeviceSettingWindow(devices);
            window.Owner = OwnerWindow;
            window.ShowDialog();
            if (window.Canceled)
            {
                return;
            }
            await RunJob(devices, "画像設定", async (service, device, progress) =>
                await service.SetDeviceSetting(device, window.GetParameterList()) ? "成功" : "失敗");
        }

        private async void WifiButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(true);
            if (devices == null)
            {
                return;
            }
            var wifis = await Call(() => DeviceServiceFactory.Factory(listVendor).FindAvailableWifis(devices[0]));
            if (wifis == null)
            {
                MessageBox.Show("Wi-Fiの一覧を取得できませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var window = new WirelessLanSettingWindow(wifis);
            window.Owner = OwnerWindow;
            window.ShowDialog();
            if (!window.Confirmed)
            {
                return;
            }
            await RunJob(devices, "Wi-Fi設定", async (service, device, progress) =>
                await service.SetWifiSetting(device, window.SSID, window.Password) ? "成功" : "失敗");
        }

        private void PluginButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null)
            {
                return;
            }
            var window = new PluginSettingWindow();
            window.Owner = OwnerWindow;
            window.SetDevices(devices);
            window.ShowDialog();
        }

        private async void LicenseButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(true);
            if (devices == null)
            {
                return;
            }
            var text = await Call(() => DeviceServiceFactory.Factory(listVendor).GetLicenseString(devices[0]));
            if (text == null)
            {
                MessageBox.Show("ライセンス情報を取得できませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var window = new LicenseWindow(text, listVendor);
            window.Owner = OwnerWindow;
            window.ShowDialog();
        }

        private async void SubscriptionButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(true, false);
            if (devices == null)
            {
                return;
            }
            var device = devices[0];
            var deviceID = device.ServerInfo.DeviceID;
            if (string.IsNullOrEmpty(deviceID))
            {
                MessageBox.Show("デバイスIDを取得できていません。");
                return;
            }
            var window = new SubscriptionWindow(deviceID);
            window.Owner = OwnerWindow;
            window.ShowDialog();
            if (!DeviceListLogic.IsSubscriptionConfirmed(window.Plan, window.DeviceOwner, window.ContractDate))
            {
                return;
            }
            string error;
            IsEnabled = false;
            try
            {
                error = await DeviceListLogic.Subscribe(deviceID, window.Plan, window.ContractDate, window.DeviceOwner, window.Group, window.Installer);
                // The cloud's state of the camera (activation) has changed: read it again for the row.
                await CheckDevice(rows.First(r => r.Device == device), DeviceServiceFactory.Factory(listVendor));
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "Subscribe {0}", deviceID);
                error = "契約に失敗しました。";
            }
            finally
            {
                IsEnabled = true;
            }
            if (error == null)
            {
                MessageBox.Show("契約しました。");
            }
            else
            {
                MessageBox.Show(error, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void InitializeButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null)
            {
                return;
            }
            await RunJob(devices, "初期化", async (service, device, progress) =>
            {
                var result = await service.InitializeDevice(device, callback: ShowProgress("初期化", progress));
                return result.ToString();
            });
        }

        private async void FactoryResetButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null || !Confirm("選択したカメラを工場出荷時設定に戻します。よろしいですか？"))
            {
                return;
            }
            // Not hard: the camera keeps its network setting and stays reachable.
            await RunJob(devices, "工場出荷時設定", async (service, device, progress) =>
                await service.ResetFactoryDefault(device, false) ? "成功" : "失敗");
        }

        private async void UpgradeButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null)
            {
                return;
            }
            await RunJob(devices, "システムFW更新", async (service, device, progress) =>
                await service.UpgradeSystemFirmware(device, ShowProgress("システムFW更新", progress)) ? "成功" : "失敗");
        }

        private async void FormatSDButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(false);
            if (devices == null || !Confirm("選択したカメラのSDカードをフォーマットします。よろしいですか？"))
            {
                return;
            }
            await RunJob(devices, "SDカードフォーマット", async (service, device, progress) =>
                (await service.FormatSDCard(device, ShowProgress("SDカードフォーマット", progress))).ToString());
        }

        private async void ServerReportButton_Click(object sender, RoutedEventArgs args)
        {
            var devices = Choose(true);
            if (devices == null)
            {
                return;
            }
            var dialog = new SaveFileDialog();
            dialog.FileName = devices[0].Serial;
            if (dialog.ShowDialog(OwnerWindow) != true)
            {
                return;
            }
            await RunJob(devices, "サーバーレポート", async (service, device, progress) =>
                await service.GetServerReport(device, dialog.FileName) ? "成功" : "失敗");
        }

        #endregion

        #region Shipment and automatic IP setting

        private void ShipmentStartButton_Click(object sender, RoutedEventArgs args)
        {
            var service = new AsyncShipmentService(SelectedVendor);
            service.IsRegisteringSerialInShipping = Confirm("出荷時にカメラのシリアル登録を行いますか？");
            service.NetIfService = netIfService;
            StartService(service, SelectedVendor);
        }

        private void IPSettingFileButton_Click(object sender, RoutedEventArgs args)
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(OwnerWindow) != true)
            {
                return;
            }
            var vendor = SelectedVendor;
            AsyncIPSettingService service;
            try
            {
                service = AsyncIPSettingServiceFactory.Factory(dialog.FileName, vendor);
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "AsyncIPSettingServiceFactory {0}", dialog.FileName);
                MessageBox.Show("ファイルを読み込めませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (service == null)
            {
                MessageBox.Show(AsyncIPSettingServiceFactory.ErrorString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var warning = !string.IsNullOrEmpty(service.WarningMessage);
            if (MessageBox.Show(warning ? service.WarningMessage : service.ConfirmMessage, "確認", MessageBoxButton.YesNo,
                warning ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            if (service.IsNetIfInfoNeeded)
            {
                SelectNetIf();
                if (netIfService.SelectedInterface == null)
                {
                    return;
                }
                service.NetIfService = netIfService;
            }
            service._IPSettingProgressCallback = (device, progress) => Dispatcher.InvokeAsync(() => SetState(device, "IP設定 : " + progress));
            if (StartService(service, vendor))
            {
                finishTimer.Start();
            }
        }

        private bool StartService(AsyncShipmentService service, DeviceVendor vendor)
        {
            rows.Clear();
            listVendor = vendor;
            // The service calls back from its own tasks: rows change on the page's thread.
            service._DiscoveredCallback = device => Dispatcher.InvokeAsync(() => rows.Add(new DeviceRow(device, "発見")));
            service._CheckFinishCallback = (device, result) => Dispatcher.InvokeAsync(() => SetState(device, "確認 : " + result));
            service._InitializingProgressCallback = (device, progress) => Dispatcher.InvokeAsync(() => SetState(device, "初期化 : " + progress));
            service._InitializingFinishCallback = (device, result) => Dispatcher.InvokeAsync(() => SetState(device, "初期化 : " + result));
            service.PropertyChanged += (sender, e) => Dispatcher.InvokeAsync(() => CompletedText.Text = service.CompletedNumberProperty.ToString());
            if (!service.Start())
            {
                MessageBox.Show("開始できませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            runningService = service;
            SetRunning(true);
            return true;
        }

        private async void StopButton_Click(object sender, RoutedEventArgs args)
        {
            await StopService();
        }

        private async void FinishTimer_Tick(object sender, EventArgs e)
        {
            if (runningService is AsyncIPSettingService service && service.IsFinished())
            {
                await StopService();
                MessageBox.Show("自動IP設定が完了しました。");
            }
        }

        private async Task StopService()
        {
            var service = runningService;
            runningService = null;
            finishTimer.Stop();
            StopButton.IsEnabled = false;
            try
            {
                await service.Stop();
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "Stop");
            }
            SetRunning(false);
        }

        private void SetRunning(bool running)
        {
            SearchPanel.IsEnabled = !running;
            JobPanel.IsEnabled = !running;
            ShipmentStartButton.IsEnabled = !running;
            IPSettingFileButton.IsEnabled = !running;
            StopButton.IsEnabled = running;
        }

        #endregion

        private void SetState(Device device, string text)
        {
            var row = rows.FirstOrDefault(r => r.Device == device);
            if (row != null)
            {
                row.StateText = text;
            }
        }

        /// <summary>
        /// The selected cameras for a job, or null after telling the user why not.
        /// </summary>
        private List<Device> Choose(bool onlyOne, bool needPermission = true)
        {
            var devices = DeviceListLogic.ChooseDevices(DeviceGrid.SelectedItems.Cast<DeviceRow>().Select(r => r.Device), onlyOne, needPermission, out string message);
            if (devices == null)
            {
                MessageBox.Show(message);
            }
            return devices;
        }

        private static bool Confirm(string message)
        {
            return MessageBox.Show(message, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// One call with the page disabled; null when it throws.
        /// </summary>
        private async Task<T> Call<T>(Func<Task<T>> call) where T : class
        {
            IsEnabled = false;
            try
            {
                return await call();
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "Exception");
                return null;
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private DeviceServiceBase.InitializeDeviceProgressDelegate ShowProgress(string title, ProgressWindow progress)
        {
            return (device, step) => Dispatcher.InvokeAsync(() =>
            {
                progress.SetMessage(string.Format("{0} : {1} : {2}", title, device.Serial, step));
                SetState(device, title + " : " + step);
            });
        }

        /// <summary>
        /// Runs the job on each camera in turn under a progress window; each row and the closing
        /// message show what the job returned for its camera.
        /// </summary>
        private async Task RunJob(List<Device> devices, string title, Func<DeviceServiceBase, Device, ProgressWindow, Task<string>> job)
        {
            var service = DeviceServiceFactory.Factory(listVendor);
            var progress = new ProgressWindow(OwnerWindow, title);
            var results = new List<string>();
            IsEnabled = false;
            progress.Start();
            try
            {
                foreach (var device in devices)
                {
                    progress.SetMessage(string.Format("{0} : {1}", title, device.Serial));
                    string text;
                    try
                    {
                        text = await job(service, device, progress);
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error(e, "{0} {1}", title, device.Serial);
                        text = "エラー " + e.Message;
                    }
                    SetState(device, title + " : " + text);
                    results.Add(device.Serial + " : " + text);
                }
            }
            finally
            {
                progress.Finish();
                IsEnabled = true;
            }
            MessageBox.Show(title + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, results));
        }
    }
}
