/*
 * Collects the inputs for a device subscription. The plan list loads after the window appears.
 * Owner, group and installer come from modal picker windows, and the contract start date must be
 * the first of a month. The caller reads the properties after the window closes. Owner, plan and
 * date are required; group and installer may stay null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Services;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// SubscriptionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SubscriptionWindow : Window
    {
        public SubscriptionItem Plan { get; private set; }
        public EvvoniaUser DeviceOwner { get; private set; }
        public DeviceGroup Group { get; private set; } = null;
        public DateTime ContractDate { get; private set; }
        public EvvoniaUser Installer { get; private set; }

        public SubscriptionWindow(string deviceID)
        {
            InitializeComponent();
            DateTime now = DateTime.Now;
            DateTime nextMonth = now.AddMonths(1);
            // The default is the first day of next month; 15 March gives 1 April, and AddMonths
            // rolls December over to January of the next year.
            ContractDatePicker.SelectedDate = new DateTime(nextMonth.Year, nextMonth.Month, 1);
            ContractDatePicker.SelectedDateChanged += (sender, e) =>
            {
                // A date that is not the 1st is set back to the previous selection. Setting it
                // again fires this handler, but the restored value is a 1st or null, so the
                // handler does not loop.
                if (ContractDatePicker.SelectedDate.HasValue && ContractDatePicker.SelectedDate.Value.Day != 1)
                {
                    // With no previous selection, the picker is cleared to null.
                    var removed = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as DateTime? : null;
                    ContractDatePicker.SelectedDate = removed;
                    MessageBox.Show("契約開始日には1日を指定してください。");
                }
            };
            // Plans load on Loaded rather than in the constructor, so the window is already
            // showing while the service call runs.
            this.Loaded += (s, e) =>
            {
                LoadPlans(deviceID);
            };
        }

        async void LoadPlans(string deviceID)
        {
            // The window is disabled while the plans load, and finally enables it again even if
            // the load throws.
            this.IsEnabled = false;
            try
            {
                List<SubscriptionItem> plans = await EvvoniaService.GetCVRPlans(deviceID);
                CVRPlanComboBox.ItemsSource = plans;
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

        private void FindDeviceGroupButton_Click(object sender, RoutedEventArgs args)
        {
            DeviceGroupWindow window = new DeviceGroupWindow();
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
            // Group takes whatever the picker returns, null included. The text box is only rebound
            // when something was chosen.
            Group = window.SelectedDeviceGroup;
            if (Group == null)
            {
                return;
            }
            DeviceGroupTextBox.DataContext = Group;
        }

        private void FindUserButton_Click(object sender, RoutedEventArgs args)
        {
            ContractUserWindow window = new ContractUserWindow();
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
            DeviceOwner = window.SelectedUser;
            if (DeviceOwner == null)
            {
                return;
            }
            OwnerTextBox.DataContext = DeviceOwner;
        }

        private void FindInstallerButton_Click(object sender, RoutedEventArgs args)
        {
            InstallerWindow window = new InstallerWindow();
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
            Installer = window.SelectedUser;
            if (Installer == null)
            {
                return;
            }
            InstallerTextBox.DataContext = Installer;
        }

        /// <summary>
        /// Checks run in order: owner, then plan, then date. Plan and ContractDate are assigned as
        /// each check is reached, before the window closes.
        /// </summary>
        private void SubscriptionExecuteButton_Click(object sender, RoutedEventArgs args)
        {
            if (DeviceOwner == null)
            {
                MessageBox.Show("オーナーを選択してください。");
                return;
            }
            this.Plan = CVRPlanComboBox.SelectedItem as SubscriptionItem;
            if (this.Plan == null)
            {
                MessageBox.Show("プランを選択してください。");
                return;
            }
            if (!ContractDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("契約開始日を選択してください。");
                return;
            }
            this.ContractDate = ContractDatePicker.SelectedDate.Value;
            // The 1st-of-month rule is checked again here on confirmation, not only in the picker
            // handler.
            if (this.ContractDate.Day != 1)
            {
                MessageBox.Show("契約開始日には1日を指定してください。");
                return;
            }
            this.Close();
        }
    }
}
