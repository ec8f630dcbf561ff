/*
 * Final results of initializing a device, with OK as the zero default. The rest mostly name the
 * stage that failed, plus Unauthorized, a caught unknown exception, an unsupported system firmware
 * version and NoUpdate.
 */
namespace JalveRen.Services
{
    public enum InitializeDeviceResult
    {
        OK,
        UnknownModelID,
        RegisterSerialFailed,
        NotRegisterd,
        ChangeSettingFailed,
        GetLatestFWInfoFailed,
        DownloadFWUnavailable,
        DownloadFWFailed,
        InstallFWFailed,
        StartFWFailed,
        WriteTokenFailed,
        ChangeLoginInfoFailed,
        Unauthorized,
        CatchUnkownException,
        EnablingEvvoniaFunctionFailed,
        ChangingRootAccountFailed, // ローカルインストールで失敗した場合可能性あり
        UpgradeSystemFirmwareFailed,
        FactoryResetAfterUpgradingSystemFirmwareFailed,
        UnsupportedSystemFirmwareVersion,
        NoUpdate,

        /// <summary>
        /// カメラ初期化に失敗したのでファームウェアアップデートを行うには SD カードワイヤレス送信ボックスが取り外された必要があります。
        /// </summary>
        SDCardDetached,

        /// <summary>
        /// Matches the SD formatting stages in the progress values.
        /// </summary>
        FailedToFormatSDCard,
    }
}
