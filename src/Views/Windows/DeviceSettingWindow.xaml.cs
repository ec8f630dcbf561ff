/*
 * A dialog that collects time zone, frequency, exposure and capture-frequency values to apply to a
 * list of devices. The first device's vendor decides which option values fill the combo boxes and
 * which parameter keys GetParameterList writes. The caller shows the dialog and reads Canceled
 * after it closes, then calls GetParameterList only when Canceled is false. Every combo box starts
 * on its first item, so a value is always selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// DeviceSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DeviceSettingWindow : Window
    {
        /// <summary>
        /// Starts as true, so closing the window any way other than the execute button counts as
        /// canceled.
        /// </summary>
        public bool Canceled { get; private set; } = true;

        List<Device> devices;

        /// <summary>
        /// Taken from the first device only, so every device in the list gets the parameter keys of
        /// that vendor.
        /// </summary>
        private DeviceVendor Vendor;

        public DeviceSettingWindow(List<Device> devices)
        {
            InitializeComponent();
            this.devices = devices;
            if (devices.Count > 0)
                Vendor = devices[0].DeviceInfo.Vendor;

            // VIVOTEK has no capture-frequency entry in GetParameterList, so its panel is hidden
            // rather than left with a value that is never sent.
            if (devices.Count > 0 &&devices[0].DeviceInfo.Vendor == DeviceVendor.VIVOTEK)
                this.CaptureFrequencySetStackPanel.Visibility = Visibility.Collapsed;

            // The items are the camera's own parameter values, sent as they are by GetParameterList.
            bool vivotek = Vendor == DeviceVendor.VIVOTEK;
            AddItems(this.TimeZoneComboBox, vivotek ? new[] { "320" } : new[] { "JST-9" });
            AddItems(this.FrequencyComboBox, new[] { "60", "50" });
            AddItems(this.ExposureComboBox, vivotek ? new[] { "6", "4", "8" } : new[] { "auto", "flickerfree60", "flickerfree50" });
            AddItems(this.CaptureFrequencySetComboBox, new[] { "60", "50" });
        }

        private static void AddItems(ComboBox comboBox, string[] values)
        {
            foreach (var value in values)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = value });
            }
            // Selecting index 0 keeps SelectedItem non-null, which the casts in GetParameterList
            // depend on.
            comboBox.SelectedIndex = 0;
        }

        public void SettingExecuteButton_Click(object sender, RoutedEventArgs args)
        {
            this.Canceled = false;
            this.Close();
        }

        public Dictionary<string, string> GetParameterList()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // A vendor that matches neither case returns an empty dictionary.
            switch (Vendor)
            {
                case DeviceVendor.AXIS:
                    parameters.Add(Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE, (this.TimeZoneComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    parameters.Add(Device.DeviceSetting.AXIS_PARAMETER_FREQUENCY, (this.FrequencyComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    parameters.Add(Device.DeviceSetting.AXIS_PARAMETER_EXPOSURE, (this.ExposureComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    parameters.Add(Device.DeviceSetting.AXIS_PARAMETER_FREQ_SET, (this.CaptureFrequencySetComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    break;
                case DeviceVendor.VIVOTEK:
                    parameters.Add(Device.DeviceSetting.VIVOTEK_PARAMETER_TIMEZONE, (this.TimeZoneComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    parameters.Add(Device.DeviceSetting.VIVOTEK_PARAMETER_FREQUENCY, (this.FrequencyComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    parameters.Add(Device.DeviceSetting.VIVOTEK_PARAMETER_EXPOSURE, (this.ExposureComboBox.SelectedItem as ComboBoxItem).Content.ToString());
                    break;
            }
            return parameters;
        }
    }
}
