using JalveRen.Models;
using JalveRen.Services;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace JalveRen.Views.Windows
{
    // 工事作業者選択ダイアログ
    class InstallerWindow : ContractUserWindow
    {
        protected override string GetTitle()
        {
            return "工事作業者選択";
        }

        /// <summary>
        /// Supplies the list the inherited selection dialog shows: every installer from
        /// EvvoniaService.
        /// </summary>
        protected override async Task<List<EvvoniaUser>> GetUsers()
        {
            return await EvvoniaService.GetAllInstallers();
        }
    }
}
