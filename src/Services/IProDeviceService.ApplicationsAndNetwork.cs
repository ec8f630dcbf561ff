/*
 * Runs a camera's add-on application and network setup over HTTP with the fixed root user and a
 * password taken from the AccessInfo each ExecuteRequest call supplies. The client app's index and
 * version on device.DeviceInfo are shared state: GetEvvoniaAppInfo fills them by polling the app
 * list, RemoveApplication clears them, and UploadApplication reads the index to choose between
 * installing and updating. SetIPAddress posts the network form, confirms it through a second
 * endpoint, then copies the sent values into DeviceInfo. Failures surface as the
 * ErrorDeviceAccessException or UnauthorizedDeviceAccessException singletons.
 */
using JalveRen.Models;
using JalveRen.Utils;
using static JalveRen.Utils.HttpRequests;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    public partial class IProDeviceService : DeviceServiceBase
    {
        public override async Task<bool> UploadApplication(Device device, string filePath)
        {
            async Task<bool> DoRequest(AccessInfo info)
            {
                HttpContent content;
                var builder = new CameraUrlBuilder(device.IPAddress);
                // An empty or null stored index means no client app is known, so the install
                // endpoint is used; after RemoveApplication nulls the index, the next upload
                // installs rather than updates.
                var isInstall = device.DeviceInfo.EvvoniaClientIndex.IsNullOrEmpty();
                if (isInstall)
                {
                    content = CreateInstallContent(filePath);
                    builder.Path("/cgi-bin/adam_install.cgi");
                }
                else
                {
                    content = CreateUpdateContent(filePath, device.DeviceInfo.EvvoniaClientIndex);
                    builder.Path("/cgi-bin/addon_update");
                }
                // The finally disposes the content on every exit, including the early returns and
                // the rethrown exceptions.
                try
                {
                    var uri = new Uri(builder.Build());
                    LOGGER.Info("{0}: POST: {1} ", device.Serial, uri.ToString());
                    var res = await HttpRequests.PostAsync2(uri, content, ROOT_USER, info.Password);
                    if (res.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        // Evvonia App restarting時にエラーになるようだ。とりあえずリトライする
                        if (isInstall)
                        {
                            // OSのアップデート。一旦応答が帰ってきたとしてもSafieAppにアクセスしにいかないと真のレスポンスが帰ってこないようだ。
                            for (var i = 0; i < 10; i++)
                            {
                                // On a 500 during install, the app list is polled up to 10 times
                                // at 4 second intervals (about 40 seconds in all), and the first
                                // time the client app appears the upload counts as a success.
                                await Task.Delay(TimeSpan.FromSeconds(4));
                                // This nested ExecuteRequest supplies its own AccessInfo
                                // (tempInfo) for the list request, separate from the outer info.
                                if (await ExecuteRequest<bool>(
                                    device,
                                    async (tempInfo) =>
                                    {
                                        var appList = await RequestApplicationList(ROOT_USER, tempInfo.Password, device.IPAddress);
                                        foreach (var app in appList)
                                        {
                                            // The listed name is lower-cased before comparing with
                                            // CLIENT_APP_NAME, so it matches whatever case the
                                            // device reports.
                                            if (app.Name.ToLower() == CLIENT_APP_NAME)
                                            {
                                                return true;
                                            }
                                        }
                                        return false;
                                    }))
                                {
                                    return true;
                                }
                            }
                        }
                        // Reached at once for a 500 on the update path, or on the install path
                        // once all 10 polls fail to find the client app.
                        LOGGER.Info("{0}: failed, status return 500", device.Serial);
                        throw ErrorDeviceAccessException.Instance;
                    }
                    else if(res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 is reported separately from other errors so callers can tell bad
                        // credentials from device failures.
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error UploadApplication: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
                catch (HttpRequestException e)
                {
                    // Only HttpRequestException is converted here; the device-access exceptions
                    // thrown inside the try pass through unchanged.
                    LOGGER.Error("throw HttpRequestException: msg={0}", e.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
                finally
                {
                    content.Dispose();
                }
            }

            return await ExecuteRequest<bool>(device, DoRequest);
        }

        /// <summary>
        /// Polls the app list up to 10 times, 5 seconds apart, and returns false without touching
        /// DeviceInfo if the client app never shows up.
        /// </summary>
        public async Task<bool> GetEvvoniaAppInfo(Device device)
        {
            for (var i = 0; i < 10; ++i)
            {
                // An empty list is passed as the third argument; when that list comes back the
                // foreach does nothing and the loop waits and retries.
                var apps = await ExecuteRequest<List<DeviceApp>>(device, async (info) =>  await RequestApplicationList(ROOT_USER, info.Password, device.IPAddress), new List<DeviceApp>());
                foreach (var app in apps)
                {
                    // The first entry whose lower-cased name matches wins, and its index and
                    // version are stored for later update and remove calls.
                    if (app.Name.ToLower() == CLIENT_APP_NAME)
                    {
                        device.DeviceInfo.EvvoniaClientIndex = app.Index;
                        device.DeviceInfo.EvvoniaClientVersion = app.Version;
                        return true;
                    }
                }

                // start client後、/cg-bin/addon_infoに表示されるまでちょっと時間がかかる
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            return false;
        }
        public async Task<bool> RemoveApplication(Device device)
        {
            async Task<bool> DoRequest(AccessInfo info)
            {
                // Removal uses the stored client index, so GetEvvoniaAppInfo or an earlier lookup
                // must have set it first.
                if (await RemoveExtApplication(device.DeviceInfo.EvvoniaClientIndex, device.IPAddress, ROOT_USER, info.Password))
                {
                    // Both fields are cleared only after a successful removal, which sends the
                    // next UploadApplication down the install path.
                    device.DeviceInfo.EvvoniaClientIndex = null;
                    device.DeviceInfo.EvvoniaClientVersion = null;
                    return true;
                }
                else
                {
                    throw ErrorDeviceAccessException.Instance;
                }
            }

            return await ExecuteRequest<bool>(device, DoRequest);
        }
        public async Task<bool> SetIPAddress(Device device, bool enableDHCP, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS)
        {
            async Task<bool> DoRequest(AccessInfo info)
            {
                Uri uri;
                HttpResponseMessage response;
                // A random value is fetched from the device first and sent as Randomnum with the
                // form.
                var randomValue = await GetRandomParam(device, info);

                var parameters = new Dictionary<string, string>
                {
                    { "Randomnum", randomValue },
                };

                parameters.Add("dhcp", enableDHCP ? "1" : "0");
                // Each address is added through AddOctets under its own key prefix, with the
                // dictionary passed by reference.
                AddOctets(ref parameters, ip, "IP_addr");
                AddOctets(ref parameters, subnetMask, "netmask");
                AddOctets(ref parameters, defaultGateway, "gateway");
                AddOctets(ref parameters, primaryDNS, "pri_server");
                // The secondary DNS is sent only when a primary DNS is given.
                if(primaryDNS!=null) AddOctets(ref parameters, secondaryDNS, "sec_server");
                // DNS mode is "auto" only with DHCP on and no primary DNS; DHCP with a primary
                // DNS, or any static setup, sends "manual".
                if (enableDHCP && primaryDNS == null) parameters.Add("dns", "auto");
                else parameters.Add("dns", "manual");

                uri = new Uri(new CameraUrlBuilder(device.IPAddress)
                    .Path("/cgi-bin/network")
                    .Build());

                using (FormUrlEncodedContent content = new FormUrlEncodedContent(parameters))
                {
                    response = await HttpRequests.PostAsync2(uri, content, ROOT_USER, info.Password);
                    if (response.IsSuccessStatusCode)
                    {
                        // IPアドレス指定の場合は設定が反映されるのに少し掛かるっぽいのでwaitを入れる
                        await Task.Delay(TimeSpan.FromSeconds(1));

                        // After the one second wait, a GET to net_notice confirms the change; only
                        // its success counts as done.
                        uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/net_notice").Build());
                        response = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                        if (response.IsSuccessStatusCode)
                        {
                            // success
                            foreach (KeyValuePair<string, string> item in parameters)
                            {
                                // Every posted field, including Randomnum and dns, is copied into
                                // DeviceInfo through SetValue.
                                device.DeviceInfo.SetValue(item.Key, item.Value);
                            }
                            if (enableDHCP)
                            {
                                LOGGER.Info("IP Setting Done. model:{0}, serial:{1}, dhcp enable.", device.ModelName, device.Serial);
                                // With DHCP the new address is unknown here, so device.IPAddress
                                // stays as it was and a fixed 10 second wait follows.
                                await Task.Delay(TimeSpan.FromSeconds(10));
                                // IPアドレス取得の固い方法が今の所解らん。
                                // /cgi-bin/device_infoで3.1.1はReboot中に許可されてしまうがやはり無効。
                                // なので10秒まってしまう。
                                // とりあえずこれで行く。
                            }
                            else
                            {
                                // With DHCP off, ip must be non-null; the new address is stored
                                // before WaitAfterReboot so that call gets the device already
                                // pointing at it.
                                device.IPAddress = ip.ToString();
                                LOGGER.Info("IP Setting Done. model:{0}, serial:{1}, ip:{2}, subnet:{3}, gateway:{4}, primary_dns:{5}, secondary_dns:{6}",
                                    device.ModelName, device.Serial, ip, subnetMask, defaultGateway, primaryDNS, secondaryDNS);
                                await WaitAfterReboot(device, info);
                            }
                        }
                        else
                        {
                            LOGGER.Error("Error net_notice: msg={0}", response.ToString());
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                    else
                    {
                        // A 401 becomes the unauthorized exception before the general error is
                        // logged.
                        if(response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw UnauthorizedDeviceAccessException.Instance;
                        }
                        LOGGER.Error("Error SetIPAddress: msg={0}", response.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
                // Reached only when both the network POST and the net_notice GET succeeded; every
                // other path throws.
                return true;
            }
            return await ExecuteRequest<bool>(device, DoRequest);
        }
    }
}
