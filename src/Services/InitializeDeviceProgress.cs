/*
 * Progress stages reported while a device is initialized. They cover serial registration,
 * settings, firmware download, install and start, token writing, system and intermediate firmware
 * upgrades, a factory reset and check, the root account and SD formatting.
 */
namespace JalveRen.Services
{
    public enum InitializeDeviceProgress
    {
        RegisteringSerial,
        ChangingSetting,
        DownloadingLatestFW,
        InstallingFW,
        StartingFW,
        WritingToken,
        ChangingLoginInfo,
        RetryWait,
        EnablingEvvoniaFunction,
        UpgradeSystemNotNeeded,
        DownloadingSystemFw,
        DownloadingIntermediateFw,
        DownloadSystemFirmwareFailed,
        UpgradingIntermediateFirmware,
        UpgradingSystemFirmware,
        UpgradeSystemFirmwareFailed,
        UpgradeSystemFirmwareSucceeded,
        UpgradeIntermediateFirmwareSucceeded,
        FactoryResettingAfterUpgradingSystemFirmware,
        CheckDeviceAfterFactoryResetAfterUpgradingSystemFirmware,

        /// <summary>
        /// ローカルカメラのセットアップを行っている場合に「rootパスワード設定」中に表示され、
        /// ローカルカメラのセットアップを行っていない場合は表示されない。
        /// </summary>
        SettingRootAccount,
        /// <summary>
        /// There are two SD formatting stages, and the _FAT one is kept as its own value so a FAT
        /// format can be reported apart from the other.
        /// </summary>
        FormattingSD,
        FormattingSD_FAT,
    }
}
