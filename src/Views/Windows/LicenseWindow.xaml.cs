/*
 * Shows license text in one of two controls. The default vendor's text is rendered as markup in
 * the web browser control, any other vendor's text goes into the plain text box, and the unused
 * control is collapsed.
 */
using System.Windows;
using JalveRen.Constants;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// LicenseWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LicenseWindow : Window
    {
        public LicenseWindow(string txt, DeviceVendor vendor = DeviceVendor.AXIS)
        {
            InitializeComponent();

            // AXIS を使用する場合はそのまま表示
            if (vendor == DeviceVendor.AXIS)
            {
                // NavigateToString parses txt as HTML, while the else branch shows the same string
                // literally.
                LicenseWebBrowser.NavigateToString(txt);
                LicenseWebBrowser.Visibility = Visibility.Visible;
                LicenseTextBox.Visibility = Visibility.Collapsed;
            }
            // Canon の場合はTextBoxを使用する
            else
            {
                LicenseTextBox.Text = txt;
                LicenseWebBrowser.Visibility = Visibility.Collapsed;
                LicenseTextBox.Visibility = Visibility.Visible;
            }
        }
    }
}
