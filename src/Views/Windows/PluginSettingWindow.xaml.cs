/*
 * Hosts the plugin install view model, which is taken from DataContext rather than created here.
 * Closing is vetoed with a message while the model's CanClose is false. After closing, the model
 * is disposed, which cancels any running install.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using JalveRen.Models;
using JalveRen.Utils;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// PluginSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PluginSettingWindow : Window
    {
        public PluginSettingWindow()
        {
            InitializeComponent();
        }

        public void SetDevices(IEnumerable<Device> devices)
        {
            (this.DataContext as PluginSettingWindowViewModel)?.SetDevices(devices);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var dataContext = this.DataContext as PluginSettingWindowViewModel;
            // When DataContext is not this view model, nothing is checked and the window closes.
            if (dataContext != null
                && !dataContext.CanClose.Value)
            {
                e.Cancel = true;

                MessageBox.Show($"処理中はウインドウを閉じられません");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            (this.DataContext as IDisposable)?.Dispose();

            base.OnClosed(e);
        }
    }
}
