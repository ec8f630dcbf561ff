/*
 * Runs factory reset, removal of extra on-camera applications and system firmware upload for a
 * camera device. Each public method builds a local async function that takes an AccessInfo and
 * hands it to ExecuteRequest, which supplies the credentials used. Each local function sends an
 * HTTP request to a camera CGI path as ROOT_USER with info.Password. A 401 answer becomes
 * UnauthorizedDeviceAccessException, and any other failure is logged and becomes
 * ErrorDeviceAccessException. Reset and firmware upload then wait for the device to come back, so
 * they can take several minutes to return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using JalveRen.Models;
using JalveRen.Utils;
using static JalveRen.Utils.HttpRequests;
using JalveRen.Utils.IProHttpRequests;
using static JalveRen.Services.DeviceServiceBase;

namespace JalveRen.Services
{
    public partial class IProDeviceService : DeviceServiceBase
    {
        /// <summary>
        /// ファクトリリセットを実行し接続完了まで待つ
        /// </summary>
        public async Task<bool> ResetFactoryDefault(Device device)
        {
            // The as-cast yields null when DeviceInfo is any other type, and the property read
            // below would then throw NullReferenceException, so this method expects a device whose
            // DeviceInfo is an IProDeviceSetting.
            var setting = device.DeviceInfo as IProDeviceSetting;
            if (!setting.InitializedRootPassword)
            {
                // Without an initialized root password no request is sent, and the caller simply
                // gets false.
                return false;
            }
            // On-camera apps are stopped and removed before the reset only when a
            // EvvoniaClientIndex is set; their results are not checked, so the reset proceeds even
            // if they fail.
            if (!setting.EvvoniaClientIndex.IsNullOrEmpty())
            {
                await ExecuteApplication(device, false);
                await RemoveApplication(device);
            }

            // ExecuteRequest invokes this with the access data. On success the result of
            // WaitAfterFactoryReset becomes the result of the whole method.
            async Task<bool> reset(AccessInfo info)
            {
                var uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/initial").Build());
                // The reset request is a form-encoded POST whose only field is cmd=data.
                var values = new Dictionary<string, string>
                {
                    { "cmd", "data" }
                };
                using (var content = new FormUrlEncodedContent(values))
                {
                    using (var response = await uri.PostAsync2(content, ROOT_USER, info.Password))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await WaitAfterFactoryReset(device);
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // The exceptions are shared singleton instances rather than new
                            // objects, so they carry no per-call details; the error branch logs
                            // the response first for that reason.
                            throw UnauthorizedDeviceAccessException.Instance;
                        }
                        else
                        {
                            LOGGER.Error("Error ResetFactoryDefault: msg={0}", response.ToString());
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                }
            }

            return await ExecuteRequest(device, reset);
        }

        /// <summary>
        /// 2023.06.09
        /// CLIENT_APP_NAME以外のアプリが入っていればアンインストールする
        /// </summary>
        /// <param name="device">対象デバイス</param>
        public async Task<bool> RemoveApplicationsExceptClient(Device device)
        {
            // 入っているアプリのリスト取得
            async Task<bool> getList(AccessInfo info)
            {
                // Builds the GET query for adam.cgi with methodName=getApplicationList, sent with
                // the same root credentials as the other calls.
                var uri = new Uri(new CameraUrlBuilder(device.IPAddress)
                    .Path("/cgi-bin/adam.cgi")
                    .AppendParameter("methodName", "getApplicationList")
                    .Build());

                using (var response = await uri.GetAsync2(ROOT_USER, info.Password))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        IProDeviceService.GetApplicationResponse jsonObject;
                        // The response body is JSON, mapped onto GetApplicationResponse by
                        // DataContractJsonSerializer.
                        DataContractJsonSerializer ds = new DataContractJsonSerializer(typeof(IProDeviceService.GetApplicationResponse));
                        using (var stream = (await response.Content.ReadAsStreamAsync()))
                        {
                            jsonObject = (IProDeviceService.GetApplicationResponse)ds.ReadObject(stream);
                        }

                        // CLIENT_APP_NAMEと一致するアプリは対象外とし、それ以外を削除
                        for (int i = 0; i < jsonObject.appCount; i++)
                        {
                            // Only the first appCount entries of appList are visited, so the loop
                            // relies on appList holding at least that many items.
                            var appInfo = jsonObject.appList[i];
                            var find_app = false;
                            foreach (var info2 in appInfo.appInfo.appNameList)
                            {
                                // Each name is lower-cased before the comparison, so a match is
                                // only possible if CLIENT_APP_NAME is itself all lower case. An
                                // app whose name list holds any matching name is kept.
                                if (info2.name.ToLower() == CLIENT_APP_NAME)
                                {
                                    find_app = true;
                                    break;
                                }
                            }
                            if (find_app)
                            {
                                continue;
                            }

                            string installId = appInfo.appInfo.installId;

                            // The app is stopped by its installId before removal, with a
                            // one-second pause before the uninstall request.
                            await ExecuteApplication(device, false, installId);
                            await Task.Delay(1000);

                            // 対象アプリを削除
                            var result = await RemoveExtApplication(installId, device.IPAddress, ROOT_USER, info.Password);
                            // The removal result is only logged, not checked, so a failed
                            // uninstall does not stop the loop or change the return value.
                            LOGGER.Info("UninstallExtApplication:{0}({1}) {2}", appInfo.appInfo.appNameList[0], installId, result);
                        }

                        // True means the list was read; it does not mean that every removal
                        // succeeded.
                        return true;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error ExecuteApplication: msg={0}", response.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }

            return await ExecuteRequest(device, getList);
        }

        /// <summary>
        /// システムファームを書き換える
        /// initializeがtrueならパラメータを全初期化する
        /// </summary>
        public async Task<bool> UploadSystemFirmware(Device device, string filePath, bool initialize = false)
        {
            async Task<bool> upload(AccessInfo info)
            {
                // A random value is fetched from the device first and sent back in the Randomnum
                // form field. If it is null or empty, nothing is uploaded and the method returns
                // false.
                var rand = await GetRandomParam(device, info);
                if (rand.IsNullOrEmpty())
                {
                    LOGGER.Error("UploadSystemFirmware({0}): GetRandomParam() failed.", device.Serial);
                    return false;
                }
                var uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/upload").Build());

                // This fixed boundary is also written by hand into the Content-Type header below,
                // so the two must stay identical.
                var boundary = "------------------------a5114e38130fs04d";

                using (var content = new MultipartFormDataContent(boundary))
                {
                    using (var stream = new StreamContent(File.OpenRead(filePath)))
                    {
                        stream.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
                        stream.Headers.ContentDisposition.Name = "\"pics\"";
                        // The upload file name always ends in .img, whatever the local file is
                        // called: for example, C:\fw\camera.bin is sent as "camera.img", quoted.
                        stream.Headers.ContentDisposition.FileName = "\"" + Path.ChangeExtension(Path.GetFileName(filePath), ".img") + "\"";
                        stream.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        content.Add(stream);

                        // The initial field is "1" when all parameters should be reset and "0"
                        // otherwise.
                        using (var init = new StringContent(initialize ? "1" : "0"))
                        {
                            content.Add(init, "\"initial\"");
                            using (var rStr = new StringContent(rand))
                            {
                                content.Add(rStr, "\"Randomnum\"");

                                // An Accept header with an empty value is passed along with the
                                // POST.
                                var headers = new Dictionary<string, string>
                                {
                                    { "Accept", "" }
                                };
                                content.Headers.Remove("Content-Type");
                                // .NET quotes the boundary in the header it generates; the header
                                // is replaced without validation so the boundary is sent unquoted.
                                content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);

                                LOGGER.Info("UploadSystemFirmware({0}): POST fw image.", device.Serial);
                                using (var response = await uri.PostAsync2(content, headers, ROOT_USER, info.Password))
                                {
                                    if (response.IsSuccessStatusCode)
                                    {
                                        LOGGER.Info("UploadSystemFirmware({0}): POST return success status.", device.Serial);
                                        // 書き換えが終わってから時間がたたないとWaitAfterFactoryReset()でうまく待ってもらえないのでDelayを入れる
                                        await Task.Delay(120000);
                                        LOGGER.Info("UploadSystemFirmware({0}): leave delay", device.Serial);

                                        // ret stays false if waiting fails with a WebException.
                                        var ret = false;
                                        try
                                        {
                                            if (initialize)
                                            {
                                                LOGGER.Info("UploadSystemFirmware({0}): enter WaitAfterFactoryReset()", device.Serial);
                                                // Combined with the earlier 120-second delay, a full
                                                // reinitialization waits about seven minutes before
                                                // WaitAfterFactoryReset starts polling.
                                                await Task.Delay(300_000);
                                                ret = await WaitAfterFactoryReset(device);
                                            }
                                            else
                                            {
                                                LOGGER.Info("UploadSystemFirmware({0}): enter WaitAfterReboot()", device.Serial);
                                                ret = await WaitAfterReboot(device, info, 30000, 60);
                                            }
                                        }
                                        catch (WebException e)
                                        {
                                            // A WebException while waiting is logged as
                                            // information and leads to a false result; any other
                                            // exception propagates to ExecuteRequest.
                                            LOGGER.Info("UploadSystemFirmware({0}): catch WebException: {1}", device.Serial, e.Message);
                                        }

                                        return ret;
                                    }
                                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                                    {
                                        throw UnauthorizedDeviceAccessException.Instance;
                                    }
                                    else
                                    {
                                        LOGGER.Error("Error ResetFactoryDefault: msg={0}", response.ToString());
                                        throw ErrorDeviceAccessException.Instance;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The firmware path is only opened inside the upload function, after the random value
            // has been obtained.
            return await ExecuteRequest(device, upload);
        }
    }
}
