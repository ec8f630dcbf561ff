/*
 * Formats a device's SD card over HTTP and then polls it until the card reports that formatting is
 * done. All the work runs in a lambda passed to ExecuteRequest, which supplies the connection info
 * whose Password is used on each request. Every request to /cgi-bin/sdcard first gets a fresh
 * value from GetRandomParam. Polling runs at most IPRO_SDFORMAT_CHECK_COUNT times,
 * IPRO_SDFORMAT_CHECK_INTERVAL apart. The lambda's true or false result becomes OK or
 * FailedToFormatSDCard.
 */
using JalveRen.Models;
using JalveRen.Utils;
using System;
using System.IO;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    public partial class IProDeviceService : DeviceServiceBase
    {
        /// <summary>
        /// SDカードのフォーマットを行います。
        /// フォーマットが完了するまで状態を問い合わせます。
        /// </summary>
        /// <param name="device"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public override async Task<InitializeDeviceResult> FormatSDCard(Device device, InitializeDeviceProgressDelegate callback)
        {
            // A null callback is swapped for a no-op, so the progress call below can run without a
            // null check.
            if (callback == null)
            {
                callback = (dev, prog) => { };
            }

            var formatResult = await ExecuteRequest(device, async (info) =>
            {
                //アクセスに使用するパスワードを作成する
                var randparam = await GetRandomParam(device, info);
                // Without a random parameter the request cannot be built, so the lambda returns
                // false and the caller gets FailedToFormatSDCard.
                if (randparam.IsNullOrEmpty())
                {
                    LOGGER.Error("FormatSDCard({0}): GetRandomParam() failed.", device.Serial);
                    return false;
                }

                //フォーマット指示
                var res = await HttpRequests.GetAsync2(
                    new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress)
                        .Path("/cgi-bin/sdcard")
                        .AppendParameter("cmd", "format")
                        .AppendParameter("RandomNum", randparam)
                        .Build("&")),
                    ROOT_USER,
                    info.Password);

                //応答処理が正常に終了しているかチェック
                if (!res.IsSuccessStatusCode)
                {
                    // The format command was refused, so no progress is reported and no polling
                    // starts.
                    LOGGER.Error("FormatSDCard({0}): format failed, status={1}", device.Serial, res.StatusCode);
                    return false;
                }

                // Progress is reported only after the device has accepted the format command.
                callback(device, InitializeDeviceProgress.FormattingSD_FAT);
                LOGGER.Info("FormatSDCard({0}): start format", device.Serial);

                //フォーマットが終わるまで問い合わせます
                for (var count = 0; count < IPRO_SDFORMAT_CHECK_COUNT; count++)
                {
                    // A new random parameter is fetched for every status query; the one used for
                    // the format command is not reused.
                    var statusParam = await GetRandomParam(device, info);
                    if (statusParam.IsNullOrEmpty())
                    {
                        LOGGER.Error("FormatSDCard({0}): GetRandomParam() failed.", device.Serial);
                        return false;
                    }

                    var statusRes = await HttpRequests.GetAsync2(
                        new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress)
                            .Path("/cgi-bin/sdcard")
                            .AppendParameter("cmd", "get_status")
                            .AppendParameter("RandomNum", statusParam)
                            .Build("&")),
                        ROOT_USER,
                        info.Password);

                    if (!statusRes.IsSuccessStatusCode)
                    {
                        LOGGER.Error("FormatSDCard({0}): get_status failed, status={1}", device.Serial, statusRes.StatusCode);
                        return false;
                    }

                    var reader = new StringReader(await statusRes.Content.ReadAsStringAsync());
                    // The iState value is read from the plain-text body of the status response.
                    var state = FindValue(reader, "iState");
                    if (state.IsNullOrEmpty())
                    {
                        LOGGER.Error("FormatSDCard({0}): FindValue() failed.", device.Serial);
                        return false;
                    }

                    int stateValue;
                    // A state that is not numeric ends the attempt as a failure instead of waiting
                    // longer.
                    if (!int.TryParse(state, out stateValue))
                    {
                        LOGGER.Error("FormatSDCard({0}): format unknown state = {1}.", device.Serial, state);
                        return false;
                    }

                    //フォーマット完了
                    if (stateValue == 3)
                    {
                        LOGGER.Info("FormatSDCard({0}): format succeeded.", device.Serial);
                        // The device settings are reloaded after a successful format, so
                        // device.DeviceInfo matches the formatted card.
                        device.DeviceInfo = await GetDeviceSetting(device);
                        return true;
                    }

                    // States 1 and 2 mean formatting is still running, and any other value aborts.
                    // For example, polls that return 1, 2 and then 3 succeed on the third query.
                    if (stateValue != 1 && stateValue != 2)
                    {
                        LOGGER.Info("FormatSDCard({0}): format status failed, {1}", device.Serial, stateValue);
                        return false;
                    }

                    //フォーマット中
                    LOGGER.Info("FormatSDCard({0}): format in progress... {1}", device.Serial, count);
                    // The wait between polls limits the total time to about the check count times
                    // the interval.
                    await Task.Delay(IPRO_SDFORMAT_CHECK_INTERVAL);
                }

                // Every poll has run and none returned state 3.
                LOGGER.Error("FormatSDCard({0}): format timed out", device.Serial);
                return false;
            }, false);

            return formatResult ? InitializeDeviceResult.OK : InitializeDeviceResult.FailedToFormatSDCard;
        }
    }
}
