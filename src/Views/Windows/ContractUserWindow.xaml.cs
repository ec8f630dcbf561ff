/*
 * Shows a selectable user list that loads once the window appears, using an overridable title and
 * user source. Loading fetches the users in the background and keeps the window disabled until the
 * fetch ends. OK closes with the chosen user, and Cancel closes with none.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using JalveRen.Models;
using JalveRen.Services;

namespace JalveRen.Views.Windows
{
    /// <summary>
    /// ContractUserWindow.xaml の相互作用ロジック
    /// Subclasses without XAML (InstallerWindow) reuse this UI and supply their own title and list.
    /// </summary>
    public partial class ContractUserWindow : Window
    {
        /// <summary>
        /// Stays null unless OK closes the window with a row selected, so callers read it after
        /// closing.
        /// </summary>
        public EvvoniaUser SelectedUser { get; private set; }

        public ContractUserWindow()
        {
            InitializeComponent();
            // An override of GetTitle runs here, before any subclass constructor body.
            this.Title = GetTitle();
            this.Loaded += (s, e) =>
            {
                LoadUsers();
            };
        }

        protected virtual string GetTitle()
        {
            return "契約ユーザー選択";
        }

        protected virtual Task<List<EvvoniaUser>> GetUsers()
        {
            return EvvoniaService.GetContractUsers();
        }

        async void LoadUsers()
        {
            // Blocks the buttons while the fetch runs; finally re-enables them even after a null
            // result.
            this.IsEnabled = false;
            try
            {
                List<EvvoniaUser> users = await GetUsers();
                // A null list means the fetch failed, so the list keeps no items.
                if (users == null)
                {
                    MessageBox.Show("ユーザー一覧を取得できませんでした。");
                    return;
                }
                UserList.ItemsSource = users;
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs args)
        {
            var user = UserList.SelectedItem as EvvoniaUser;
            if (user == null)
            {
                MessageBox.Show("ユーザーを選択してください。");
                return;
            }
            SelectedUser = user;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs args)
        {
            SelectedUser = null;
            this.Close();
        }
    }
}
