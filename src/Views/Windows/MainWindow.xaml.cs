/*
 * Sets up the main navigation window. It builds the title from the assembly title and version,
 * sets the TLS protocol, then opens the device list page.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Net;
using JalveRen.Configures;
using JalveRen.Models;
using JalveRen.Services;
using JalveRen.Constants;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Net.Http;
using Newtonsoft.Json;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : NavigationWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Assembly assm = Assembly.GetExecutingAssembly();

            AssemblyTitleAttribute title = System.Attribute.GetCustomAttribute(assm, typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
            System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            this.Title = title.Title + " - v" + ver.ToString(3);

            // This process-wide setting is made before the first page loads so later HTTPS calls
            // use TLS 1.2. Assigning it replaces any other protocols.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Navigate(new Pages.DeviceListPage());
        }
    }
}
