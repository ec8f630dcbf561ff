/*
 * Reads and controls an IPro camera over its CGI endpoints as ROOT_USER, with the password each
 * request body receives in info from ExecuteRequest. It gathers the device setting from several
 * queries, downloads the system log archive, and starts or stops an installed application. Each
 * body runs inside ExecuteRequest together with the fallback value given as its last argument. The
 * bodies report a 401 as UnauthorizedDeviceAccessException and any other failed status they check
 * as ErrorDeviceAccessException.
 */
using Newtonsoft.Json.Linq;
using NLog;
using JalveRen.Models;
using static JalveRen.Models.Device;
using JalveRen.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO.Compression;
using System.IO;
using System.Net.Http.Headers;

namespace JalveRen.Services
{
    public partial class IProDeviceService : DeviceServiceBase
    {
        public override async Task<DeviceSetting> GetDeviceSetting(Models.Device device)
        {
            try
            {
                // Set before any request, so an exception that leaves this method keeps it true;
                // it is cleared only on a 401 or after the getinfo query and the steps after it
                // succeed.
                device.APIErrorPossibility = true;
                var initialParam = await GetInitialParam(device);
                // When GetInitialParam yields a non-empty value, no query below is made. The
                // returned setting grants permission but reports the root password as neither
                // changed nor initialized, and APIErrorPossibility stays true.
                if (!StringExtensions.IsNullOrEmpty(initialParam))
                {
                    return new IProDeviceSetting { Permission = true, PasswordChanged = false, InitializedRootPassword = false };
                }
                else
                {
                    return await ExecuteRequest<DeviceSetting>(
                        device,
                        async info =>
                        {
                            // FILE=1 getinfo is the one mandatory query: any failed status aborts
                            // the whole read. The later getdata, get_capability and SD card
                            // queries are skipped without error when they fail.
                            var url = new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/getinfo").AppendParameter("FILE", "1").Build("&"));

                            var response = await HttpRequests.GetAsync2(url, ROOT_USER, info.Password);
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                // A wrong password therefore leaves the flag false, while other
                                // failures leave it true.
                                device.APIErrorPossibility = false;
                                throw UnauthorizedDeviceAccessException.Instance;
                            }
                            if (!response.IsSuccessStatusCode)
                            {
                                LOGGER.Error("Error GetDeviceSetting: msg={0}", response.ToString());
                                throw ErrorDeviceAccessException.Instance;
                            }
                            // 設定情報結果取得
                            var setting = new IProDeviceSetting();
                            setting.Permission = true;
                            // True for any non-empty password: "" gives false, "abc" gives true.
                            setting.PasswordChanged = !string.IsNullOrEmpty(info.Password) ? true : false;
                            setting.InitializedRootPassword = true;

                            // The getinfo, getdata and get_capability answers all go through From
                            // on this same object in that order, so ArchitectureID, tested below,
                            // is read only after all three.
                            setting.From(await response.Content.ReadAsStringAsync());

                            url = new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/getdata").Build("&"));

                            var responseForWifiInfo = await HttpRequests.GetAsync2(url, ROOT_USER, info.Password);
                            // A failed status or missing content, a 401 included, leaves the
                            // setting as getinfo filled it.
                            if (responseForWifiInfo.IsSuccessStatusCode && responseForWifiInfo.Content != null)
                            {
                                setting.From(await responseForWifiInfo.Content.ReadAsStringAsync());
                            }

                            url = new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/get_capability").Build("&"));

                            var responseForCapability = await HttpRequests.GetAsync2(url, ROOT_USER, info.Password);
                            if (responseForCapability.IsSuccessStatusCode && responseForCapability.Content != null)
                            {
                                setting.From(await responseForCapability.Content.ReadAsStringAsync());
                            }
                            var applications = await RequestApplicationList(
                                ROOT_USER,
                                info.Password,
                                device.IPAddress);
                            // Each name is lower-cased before comparing with CLIENT_APP_NAME. If
                            // several applications match, the last one in the list supplies
                            // version, index and status; with no match these fields are left
                            // unset.
                            foreach (var item in applications)
                            {
                                if (item.Name.ToLower() == CLIENT_APP_NAME)
                                {
                                    setting.EvvoniaClientVersion = item.Version;
                                    setting.EvvoniaClientIndex = item.Index;
                                    setting.EvvoniaClientStatus = item.Status;
                                }
                            }
                            // Only s3l cameras have their SD card page read. The HTML is scanned
                            // by FindValue for IPRO_S3L_EXTMODE_VALUE_NAME, and only the exact
                            // value "1" sets SDCardExtMode; any other value or failure leaves it
                            // unset.
                            if (setting.ArchitectureID == IProDeviceSetting.IPRO_ARCHITECTURE_ID.s3l)
                            {
                                url = new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress).Path("admin/setup_sdcard.html").Build("&"));
                                var responseSdCard = await HttpRequests.GetAsync2(url, ROOT_USER, info.Password);
                                if (responseSdCard.IsSuccessStatusCode && responseSdCard.Content != null)
                                {
                                    using (var reader = new System.IO.StringReader(await responseSdCard.Content.ReadAsStringAsync()))
                                    {
                                        if (FindValue(reader, IPRO_S3L_EXTMODE_VALUE_NAME) == "1")
                                        {
                                            setting.SDCardExtMode = true;
                                        }
                                    }
                                }
                            }
                            device.APIErrorPossibility = false;

                            return setting;
                        },
                        DeviceSetting.CreateForbidden());
                }
            } catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// POSTs kind=systemlog to data_download and writes the answer to outputPath with its
        /// extension replaced by tgz. For example "logs/cam.txt" becomes "logs/cam.tgz", and
        /// "logs/cam" gets ".tgz" added. An existing file is overwritten, and the whole body is
        /// held in memory before writing.
        /// </summary>
        public async Task<bool> OutputDeviceLog(Models.Device device, string outputPath)
        {
            return await ExecuteRequest(
                device,
                async info =>
                {
                    var url = new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/data_download").Build("&"));
                    var targetFilePath = Path.ChangeExtension(outputPath, "tgz");
                    using (var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "kind", "systemlog" }
                    }))
                    {
                        var response = await HttpRequests.PostAsync2(url, content, ROOT_USER, info.Password);
                        // Returns true only once the file is written; every other outcome throws.
                        if (response.IsSuccessStatusCode)
                        {
                            using (var fs = new FileStream(targetFilePath, FileMode.Create))
                            {
                                var bytes = await response.Content.ReadAsByteArrayAsync();
                                fs.Write(bytes, 0, bytes.Length);
                                return true;
                            }
                        }
                        else
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw UnauthorizedDeviceAccessException.Instance;
                            } else
                            {
                                LOGGER.Error("Error GetDeviceSetting: msg={0}", response.ToString());
                                throw ErrorDeviceAccessException.Instance;
                            }
                        }
                    }
                },
                false);
        }

        /// <summary>
        /// With onOff true, starts the application with installId through adam.cgi. With onOff
        /// false, first calls addon_uninstall for the same installId, waits one second, then sends
        /// stopApplication. In both calls, 409 Conflict is accepted like a success status.
        /// </summary>
        public async Task<bool> ExecuteApplication(Models.Device device, bool onOff, string installId)
        {
            return await ExecuteRequest(
                device,
                async info =>
                {
                    if (!onOff)
                    {
                        using (var response = await HttpRequests.GetAsync2(
                            new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress)
                                .Path("/cgi-bin/addon_uninstall")
                                .AppendParameter("installId", installId)
                                .Build("&")),
                            ROOT_USER,
                            info.Password))
                        {
                            // A 409 here is let through, so the wait and the stopApplication call
                            // still follow.
                            if (!response.IsSuccessStatusCode &&
                                response.StatusCode != HttpStatusCode.Conflict)
                            {
                                if (response.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw UnauthorizedDeviceAccessException.Instance;
                                }
                                LOGGER.Error("Error ExecuteApplication: msg={0}", response.ToString());
                                throw ErrorDeviceAccessException.Instance;
                            }
                            // 前のアプリケーションのアンインストールが走っているとインストールに失敗するので1秒だけ待つ
                            await Task.Delay(1000);

                        }
                    }

                    using (var response = await HttpRequests.GetAsync2(
                            new Uri(new HttpRequests.CameraUrlBuilder(device.IPAddress)
                                .Path("/cgi-bin/adam.cgi")
                                .AppendParameter("methodName", onOff ? "startApplication" : "stopApplication")
                                .AppendParameter("installId", installId)
                                .Build("&")),
                            ROOT_USER,
                            info.Password))
                    {
                        // Returns true on 2xx or 409; 401 and other statuses throw instead.
                        if (response.IsSuccessStatusCode ||
                            response.StatusCode == HttpStatusCode.Conflict)
                        {
                            return true;
                        } else
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw UnauthorizedDeviceAccessException.Instance;
                            }
                            LOGGER.Error("Error ExecuteApplication: msg={0}", response.ToString());
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                },
                false);
        }
    }
}
