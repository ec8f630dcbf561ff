/*
 * Configures a networked camera over HTTP as the root user: it puts the device into a RAM extend
 * mode, enables SD card and external application modes, sends a data string to an installed
 * application, and changes the root password. Each request runs inside ExecuteRequest, whose
 * callback receives an info object; its Password is the credential for every call. Progress is
 * kept in the IProDeviceSetting held by device.DeviceInfo: each step checks a flag and sets it
 * only after success, so a repeated call skips finished steps. SetDeviceToken needs the
 * SDCardExtMode flag that SetDeviceSetting sets, so SetDeviceSetting must succeed first.
 */
using JalveRen.Models;
using JalveRen.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading.Tasks;
using Tmds.MDns;
using static JalveRen.Utils.HttpRequests;

namespace JalveRen.Services
{
    public partial class IProDeviceService : DeviceServiceBase
    {
        /// <summary>
        /// Returns false before any network call if the root password is not initialized. Otherwise
        /// it runs the RAM extend, SD card and external application steps in that order, each
        /// followed by a wait for the device to reboot. A 401 response throws
        /// UnauthorizedDeviceAccessException and any other failing status throws
        /// ErrorDeviceAccessException out of the callback, while a reboot wait that fails returns
        /// false.
        /// </summary>
        public async Task<bool> SetDeviceSetting(Device device, InitializeDeviceProgressDelegate progress, DeviceSettingWriter writer)
        {
            // DeviceInfo must be an IProDeviceSetting; with any other type the as-cast gives null
            // and the next line throws NullReferenceException.
            var setting = device.DeviceInfo as IProDeviceSetting;

            if (!setting.InitializedRootPassword)
            {
                LOGGER.Error("SetDeviceSetting({0}): Error not initialize root password.", device.Serial);
                return false;
            }

            return await ExecuteRequest(device, async info =>
            {
                // step 10-1 ;ランダム値取得
                var randomValue = await GetRandomParam(device, info);
                // A null or empty random value stops the whole sequence before any mode is
                // changed.
                if (randomValue.IsNullOrEmpty())
                {
                    LOGGER.Error("SetDeviceSetting({0}): GetRandomParam failed.", device.Serial);
                    return false;
                }

                // step 11-1 ramextendモードへ変更
                if (!setting.RamExtendMode)
                {
                    LOGGER.Info("SetDeviceSetting({0}): set ext_ramextend mode.", device.Serial);

                    // setdata api
                    Uri url = new(new CameraUrlBuilder(device.IPAddress).Path(@"cgi-bin/setdata")
                        .Build("&"));

                    // These values are sent as form-encoded POST fields to the setdata endpoint.
                    var kvlist = new Dictionary<string, string>() { { "ext_ramextend", "1" }, { "FILES", "9" }, };
                    using var contentSetdata = new FormUrlEncodedContent(kvlist);

                    using HttpResponseMessage res = await Utils.HttpRequests.PostAsync2(url, contentSetdata, ROOT_USER, info.Password);
                    // The 401 check comes first, so a wrong password raises the unauthorized
                    // exception and not the general one.
                    if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else if (!res.IsSuccessStatusCode)
                    {
                        LOGGER.Error("SetDeviceSetting({0}): sedata failed, status={1}", device.Serial, res.StatusCode);
                        throw ErrorDeviceAccessException.Instance;
                    }
                    LOGGER.Info("SetDeviceSetting({0}): enter WaitAfterReboot()", device.Serial);
                    // The flag is set only after the device comes back within the 30000 limit. If
                    // the wait fails, RamExtendMode stays false and the next call sends setdata
                    // again.
                    if (!await WaitAfterReboot(device, info, 30000))
                    {
                        LOGGER.Error("SetDeviceSetting({0}): failed WaitAfterReboot()", device.Serial);
                        return false;
                    }

                    LOGGER.Info("SetDeviceSetting({0}): leave WaitAfterReboot()", device.Serial);
                    (device.DeviceInfo as IProDeviceSetting).RamExtendMode = true;

                    // A fixed five-second pause follows the reboot before the SD card requests
                    // start.
                    await Task.Delay(5000);
                }

                // step 11-2 外部アプリケーション使用モードへ変更
                if (setting.SupportSDCard == IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.NONE)
                {
                    // Devices without SD card support count as success here but never get
                    // SDCardExtMode, so SetDeviceToken will later refuse them.
                    LOGGER.Info("SetDeviceSetting({0}): sdcard is not support.", device.Serial);
                    return true;
                }

                // Skipped only when the card is already SDCARD_ENABLE and the architecture is not
                // s3l. Example: SDCARD_ENABLE on an s3l device still sends sdcard=1; any other
                // non-NONE mode sends it on every architecture.
                if (!(setting.SupportSDCard == IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_ENABLE && setting.ArchitectureID != IProDeviceSetting.IPRO_ARCHITECTURE_ID.s3l))
                {
                    LOGGER.Info("SetDeviceSetting({0}): set sdcard.", device.Serial);

                    using (HttpResponseMessage res = await Utils.HttpRequests.GetAsync2(
                        new Uri(
                            new CameraUrlBuilder(device.IPAddress)
                            .Path(@"cgi-bin/set_sdcard")
                            .AppendParameter("sdcard", "1")
                            .Build("&"))
                        , ROOT_USER, info.Password))
                    {
                        if (res.IsSuccessStatusCode)
                        {
                            LOGGER.Info("SetDeviceSetting({0}): success extappmode, enter WaitAfterReboot()", device.Serial);
                            // After a successful reboot wait, SupportSDCard is recorded as
                            // SDCARD_ENABLE, so a later call on a non-s3l device skips this
                            // request.
                            if (!await WaitAfterReboot(device, info, 30000))
                            {
                                LOGGER.Error("SetDeviceSetting({0}): WaitAfterReboot() failed.", device.Serial);
                                return false;
                            }

                            LOGGER.Info("SetDeviceSetting({0}): leave WaitAfterReboot()", device.Serial);
                            (device.DeviceInfo as IProDeviceSetting).SupportSDCard = IProDeviceSetting.IPRO_SDCARD_SUPPORT_MODE.SDCARD_ENABLE;
                        }
                        else if (res.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw UnauthorizedDeviceAccessException.Instance;
                        }
                        else
                        {
                            LOGGER.Error("SetDeviceSetting({0}):set extappmode failed. status={1}", device.Serial, res.StatusCode);
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                }

                // Runs when SDCardExtMode is false, and always on s3l. An s3l device therefore
                // gets both set_sdcard requests and both reboot waits every time this method runs.
                if (!setting.SDCardExtMode || setting.ArchitectureID == IProDeviceSetting.IPRO_ARCHITECTURE_ID.s3l)
                {
                    LOGGER.Info("SetDeviceSetting({0}): set extappmode.", device.Serial);

                    // extappmodeを有効にして拡張用外部メモリーを使用する
                    using (HttpResponseMessage res = await Utils.HttpRequests.GetAsync2(
                        new Uri(new CameraUrlBuilder(device.IPAddress).Path(@"cgi-bin/set_sdcard").AppendParameter("extappmode", "1").Build("&")), ROOT_USER, info.Password))
                    {
                        if (res.IsSuccessStatusCode)
                        {
                            LOGGER.Info("SetDeviceSetting({0}): success extappmode, enter WaitAfterReboot()", device.Serial);
                            if (!await WaitAfterReboot(device, info, 30000))
                            {
                                LOGGER.Error("SetDeviceSetting({0}): WaitAfterReboot() failed.", device.Serial);
                                return false;
                            }

                            LOGGER.Info("SetDeviceSetting({0}): leave WaitAfterReboot()", device.Serial);
                            (device.DeviceInfo as IProDeviceSetting).SDCardExtMode = true;
                        }
                        else if (res.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw UnauthorizedDeviceAccessException.Instance;
                        }
                        else
                        {
                            LOGGER.Error("SetDeviceSetting({0}):set extappmode failed. status={1}", device.Serial, res.StatusCode);
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                }

                // Reached only after every required step has succeeded or been skipped by its
                // flag.
                return true;
            });
        }

        /// <summary>
        /// Sends data to the device's application through adam.cgi. It returns false without any
        /// request if the root password is not initialized, if SDCardExtMode is not set, or if
        /// EvvoniaClientIndex is null or empty. That value becomes the installId parameter.
        /// </summary>
        public async Task<bool> SetDeviceToken(Device device, string data)
        {
            var setting = device.DeviceInfo as IProDeviceSetting;

            // パスワード未初期化
            if (!setting.InitializedRootPassword)
            {
                LOGGER.Error("SetDeviceToken({0}): Error not initialize root password.", device.Serial);
                return false;
            }

            // SetDeviceSetting実行後
            if (!(device.DeviceInfo as IProDeviceSetting).SDCardExtMode)
            {
                LOGGER.Error("SetDeviceToken({0}): Error device mode is not changed.", device.Serial);
                return false;
            }

            var installId = device.DeviceInfo.EvvoniaClientIndex;
            if (installId.IsNullOrEmpty())
            {
                return false;
            }

            return await ExecuteRequest(device, async info =>
            {
                // The data string is passed as the s_appData query parameter of a GET request,
                // with s_appDataType fixed at 0.
                using var response = await Utils.HttpRequests.GetAsync2(
                    new Uri(new CameraUrlBuilder(device.IPAddress)
                        .Path(@"/cgi-bin/adam.cgi")
                        .AppendParameter("methodName", "sendDataToAdamApplication")
                        .AppendParameter("installId", installId)
                        .AppendParameter("s_appDataType", "0")
                        .AppendParameter("s_appData", data)
                        .Build("&"))
                    , ROOT_USER, info.Password);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }

                // HttpResponseMessage.ToString puts the status code, reason phrase and headers
                // into the log, but not the body.
                LOGGER.Error("Error SetDeviceToken: msg={0}", response.ToString());
                throw ErrorDeviceAccessException.Instance;
            });
        }

        /// <summary>
        /// Cuts the new password to 32 characters before sending. For example, a 40-character input
        /// sends only its first 32. A null password throws at Length. The request authenticates
        /// with the current info.Password and posts the same value as both password and repassword
        /// for user 1 at access level 1.
        /// </summary>
        public override async Task<bool> ChangePassword(Device device, string password)
        {
            password = password.Length > 32 ? password.Substring(0, 32) : password;

            return await ExecuteRequest(device, async info =>
             {
                 Dictionary<string, string> kvs = new Dictionary<string, string>
                 {
                     {"user", "1"},
                     {"access_level", "1"},
                     {"name", ROOT_USER},
                     {"password", password},
                     {"repassword", password},
                 };

                 using var content = new FormUrlEncodedContent(kvs);
                 using var response = await Utils.HttpRequests.PostAsync2(
                     new Uri(new CameraUrlBuilder(device.IPAddress).Path(@"/cgi-bin/reg_user").Build("&")),
                     content, ROOT_USER, info.Password);

                 if (response.IsSuccessStatusCode)
                 {
                     // Only PasswordChanged is updated here. The info.Password that authenticated
                     // this request is left as it was.
                     device.DeviceInfo.PasswordChanged = true;
                     return true;
                 }
                 if (response.StatusCode == HttpStatusCode.Unauthorized)
                 {
                     throw UnauthorizedDeviceAccessException.Instance;
                 }

                 LOGGER.Error("Error ChangePassword: msg={0}", response.ToString());
                 throw ErrorDeviceAccessException.Instance;
             });
        }
    }
}
