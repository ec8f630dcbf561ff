/*
 * A small window owned by its parent that shows a progress message, which SetMessage can replace.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// ProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow(Window parent, string message)
        {
            Owner = parent;
            InitializeComponent();
            this.progressText.Text = message;
        }

        public void SetMessage(string message)
        {
            this.progressText.Text = message;
        }
        public void Start()
        {
            this.Show();
            // Show does not block. Disabling the window stops the user from using it until Finish
            // enables it again and closes it.
            this.IsEnabled = false;
        }

        public void Finish()
        {
            this.IsEnabled = true;
            this.Close();
        }
    }
}
