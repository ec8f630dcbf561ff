/*
 * Holds one device's row state and installs a plugin app onto an AXIS device, reporting each stage
 * in StateText. InstallApplicationAsync runs a fixed sequence: it fetches the plugin list, checks
 * firmware compatibility, gets the file, stops the running app, uploads, then polls until the app
 * runs. Once inside the try, every exit clears IsSelected in finally, so a finished device is
 * skipped on the next run. The optional observer gets OnError only for unexpected exceptions and
 * OnCompleted in every other case, failures included. WorkCommand runs the install for
 * PeopleCounter with no observer and no cancellation.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net.NetworkInformation;
using JalveRen.Models;
using JalveRen.Constants;
using JalveRen.Utils;
using JalveRen.Services;
using JalveRen.Configures;
using NLog;

namespace JalveRen.Views.Windows
{
    public class DeviceViewModel : NotificationBase
    {
        public Device Device { get; }
        public NotifyingProperty<int> Step { get; }
        public NotifyingProperty<int> MaxStep { get; }
        public NotifyingProperty<string> StateText { get; }
        public NotifyingProperty<bool> IsSelected { get; }
        public AsyncDelegateCommand WorkCommand { get; }

        public DeviceViewModel(Device device)
        {
            Device = device;
            Step = new NotifyingProperty<int>(0);
            MaxStep = new NotifyingProperty<int>(5);
            StateText = new NotifyingProperty<string>("");
            IsSelected = new NotifyingProperty<bool>(true);
            WorkCommand = new AsyncDelegateCommand(async (_) =>
            {
                // A default token never cancels, so the ThrowIfCancellationRequested checks never
                // stop this path.
                await InstallApplicationAsync(null, default(CancellationToken), PluginId.PeopleCounter);
            });
        }

        public async Task InstallApplicationAsync(IObserver<int> observer, CancellationToken cancellationToken, PluginId plugin)
        {
            // Devices that are not selected are skipped, but the observer still completes so a
            // caller waiting on every observer is not held.
            if (!IsSelected.Value)
            {
                observer?.OnCompleted();
                return;
            }
            string appFilePath = "";
            string appName = "";
            string runningStateText = "Running";

            // Only PeopleCounter is handled. Other IDs return before the try block, so IsSelected
            // stays true for them.
            if (plugin == PluginId.PeopleCounter)
            {
                appName = "tvpc";
            }
            else
            {
                observer?.OnCompleted();
                return;
            }

            try
            {
                StateText.Value = "start";
                var service = new AxisDeviceService();

                cancellationToken.ThrowIfCancellationRequested();
                StateText.Value = "プラグインファイル取得中";
                var plugins = await Plugin.Manager.GetAvailablePluginsAsync(this.Device.Model.ID, plugin);

                // The message depends on scope: with Agency scope it reports that no valid file is
                // available, without it that Agency permission is needed.
                if (plugins == null || plugins.Any() == false)
                {
                    if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
                    {
                        StateText.Value = "有効なプラグインファイルを取得できません";
                    }
                    else
                    {
                        StateText.Value = "設定にはAgency権限が必要です";
                    }
                    observer?.OnCompleted();
                    return;
                }

                // The first entry returned is taken as the version to install.
                var latestPlugin = plugins.First();

                if (plugin == PluginId.PeopleCounter)
                {
                    // AXIS People Counterの条件チェック
                    System.Version notSupportedVersionMax = new System.Version(3, 14, 0);
                    // root passwordの設定（設定されていなければデフォルトパスワードをセットする）
                    await service.SetDefaultRootPasswordIfNeeded(this.Device, true);

                    // Firmware 8.x is rejected when the plugin version is at most 3.14.0; for
                    // example 3.13.5 stops here and 3.15.0 goes on. Firmware 9 and later, and a
                    // null firmware version, always pass.
                    if (this.Device.DeviceInfo.FirmwareVersion != null
                        && this.Device.DeviceInfo.FirmwareVersion.Major >= 8
                        && this.Device.DeviceInfo.FirmwareVersion.Major < 9
                        && latestPlugin.Version <= notSupportedVersionMax)
                    {
                        StateText.Value = $"AXIS People Counter {latestPlugin.Version}は" + $"AXIS firmware {this.Device.DeviceInfo.FirmwareVersion}に対応していません";
                        observer?.OnCompleted();
                        return;
                    }
                }

                // A null, empty or whitespace path is treated as a failed download.
                appFilePath = await Plugin.Manager.GetFilePathAsync(latestPlugin);

                if (string.IsNullOrWhiteSpace(appFilePath))
                {
                    StateText.Value = "プラグインファイルのダウンロードに失敗しました";
                    observer?.OnCompleted();
                    return;
                }

                // 起動していると、コンテナ削除時に再起動が作動するので、先に停止する
                // 起動状態が取れない場合は終了待ちをしない
                for (int i = 0; i < 5; i++)
                {
                    // Up to five rounds: a running app is stopped and then waited on for 1 s, or 5
                    // s if the stop call reports failure. The loop ends as soon as the app is not
                    // running or not installed. After five rounds the upload goes ahead anyway.
                    cancellationToken.ThrowIfCancellationRequested();
                    StateText.Value = $"アプリ終了中 [{i}]";
                    var apps = await service.GetApplicationList(Device);
                    var app = apps.FirstOrDefault(x => x.Name == appName);
                    if (app != null)
                    {
                        if (app.Status == runningStateText)
                        {
                            StateText.Value = $"アプリ終了中 [{i}] ver.{app.Version}";
                            // apply: false asks the device to stop the app; the later apply: true
                            // starts it.
                            bool isSucceeded = await service.ExecuteApplicationAsync(Device, apply: false, appName: appName);
                            // 失敗した場合は起動中じゃないかもしれないので5秒待つ
                            int delay = isSucceeded ? 1 : 5;
                            await Task.Delay(TimeSpan.FromSeconds(delay));
                        }
                        else
                        {
                            StateText.Value = $"アプリステータス=" + app.Status + ", ver." + app.Version;
                            break;
                        }
                    }
                    else
                    {
                        StateText.Value = $"アプリ未インストール";
                        break;
                    }
                }

                // アップロード
                cancellationToken.ThrowIfCancellationRequested();
                StateText.Value = $"アップロード開始 {DateTime.Now:HH:mm:ss}";
                // Item1 tells whether the exchange worked, Item2 holds the response bytes, and
                // Item3 holds any exception.
                var result = await service.UploadApplicationWithResponse(Device, appFilePath, cancellationToken);
                if (result.Item1 == false)
                {
                    // 通信に失敗
                    string reason = "";
                    // When no exception is given, the reason stays empty and only the failure
                    // label is shown.
                    if (result.Item3 != null)
                    {
                        // 通信エラー
                        if (result.Item3 is OperationCanceledException)
                            reason = "キャンセルされました";
                        else if (result.Item3 is System.Net.WebException exNet)
                        {
                            // WebExceptionのMessage表示で見にくいので小細工する
                            reason = "通信エラー : " + exNet.Message;
                            if (exNet.InnerException != null)
                            {
                                // 具体的な原因はInnerExceptionに入っていることが多い
                                reason += " " + exNet.InnerException.Message;
                            }
                        }
                        else
                            reason = result.Item3.GetType().Name;
                    }
                    StateText.Value = $"アップロード失敗 " + reason;
                    observer?.OnCompleted();
                    return;
                }

                // アップロードは通信成功 結果コード取得
                string upRes = Encoding.UTF8.GetString(result.Item2).Trim();
                // The trimmed response body must be exactly "OK"; any other text is shown to the
                // user as the failure reply.
                if (upRes != "OK")
                {
                    StateText.Value = "アップロード失敗 返信 : " + upRes;
                    observer?.OnCompleted();
                    return;
                }
                StateText.Value = "アップロード完了";

                // 起動待ち
                string newVersion = "?";
                bool isRunning = false;
                bool isInstalled = false;
                // Up to five polls. isInstalled and newVersion keep the values from the last poll
                // that reached the device, and isRunning is only set on the poll that sees the
                // running status.
                for (int i = 0; i < 5; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // インストールしてすぐだと条件によって成功してしまうことがあるので、ここでもバージョンチェックを行う
                        StateText.Value = $"アプリ起動待機中 [{i}]";
                        var devApps = await service.GetApplicationList(Device);
                        var devApp = devApps.FirstOrDefault(x => x.Name == appName);
                        if (devApp == null)
                        {
                            isInstalled = false;
                            StateText.Value = $"アプリがインストールされていません [{i}]";
                            await Task.Delay(TimeSpan.FromSeconds(3));
                            continue;
                        }
                        else
                        {
                            isInstalled = true;
                            newVersion = devApp.Version;
                            if (devApp.Status == runningStateText)
                            {
                                isRunning = true;
                                StateText.Value = "アプリ起動済み";
                                break;
                            }
                            else
                            {
                                StateText.Value = $"アプリ起動待機中 [{i}] ステータス={devApp.Status}, ver.{newVersion}";
                                // Asks the device to start the app, then waits 1 s on success or 5
                                // s on failure before the next poll.
                                bool isSucceeded = await service.ExecuteApplicationAsync(Device, apply: true, appName: appName);
                                // 失敗した場合は未インストールかもしれないので5秒待つ
                                int delay = isSucceeded ? 1 : 5;
                                await Task.Delay(TimeSpan.FromSeconds(delay));
                            }
                        }
                    }
                    catch (System.Net.Http.HttpRequestException)
                    {
                        // An HTTP error uses up one of the five polls after a 5 s wait, and the
                        // flags keep their earlier values.
                        await Task.Delay(TimeSpan.FromSeconds(5));
                    }
                }
                // The checks run in this order: not installed comes before not running, which
                // comes before success.
                if (isInstalled == false)
                {
                    StateText.Value = "アプリのインストールに失敗しました";
                }
                else if (isRunning == false)
                {
                    StateText.Value = "アプリが起動できません ver." + newVersion;
                }
                else
                {
                    StateText.Value = "インストール正常終了 ver." + newVersion;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as an interruption and completes the observer instead
                // of raising an error.
                StateText.Value = "処理が中断されました";
                observer?.OnCompleted();
                return;
            }
            catch (Exception exc)
            {
                // Returning here means the OnCompleted at the end never follows an OnError.
                observer?.OnError(exc);
                StateText.Value = "Error : " + exc.GetType().Name + " " + exc.Message;
                return;
            }
            finally
            {
                // Runs on every exit from the try, including cancellation and errors.
                this.IsSelected.Value = false;
            }

            // Reached after success and after the not-installed or not-running outcomes, so those
            // also count as completed.
            observer?.OnCompleted();
        }
    }
}
