/*
 * Drives AXIS cameras over their CGI interface: reading and writing parameters, managing
 * applications, accounts, LED, Wi-Fi, factory reset and system firmware. Almost every operation
 * passes a lambda to ExecuteRequest together with a value of the same type that stands for failure
 * (false, null, an empty list, or a forbidden setting). The lambda receives an AccessInfo whose
 * Password authenticates as ROOT_USER. Each lambda turns 401 into the shared
 * UnauthorizedDeviceAccessException and any other failing status into ErrorDeviceAccessException.
 * Parameter writes go through UpdateParameters and are then mirrored into device.DeviceInfo with
 * SetValue. A firmware upgrade chains the cloud lookup, download, hash check, upload and polling.
 */
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils;
using static JalveRen.Utils.HttpRequests;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace JalveRen.Services
{
    /// <summary>
    /// AXIS cameras over their HTTP API: parameters through param.cgi, applications through
    /// applications/*.cgi, accounts through pwdgrp.cgi.
    /// </summary>
    public class AxisDeviceService : DeviceServiceBase
    {
        /// <summary>
        /// Paths relative to the camera's root. CameraUrlBuilder puts them after the device's
        /// address.
        /// </summary>
        private static readonly string PARAM_CGI = "/axis-cgi/param.cgi";
        private static readonly string PWDGRP_CGI = "/axis-cgi/pwdgrp.cgi";
        private static readonly string APP_LIST_CGI = "/axis-cgi/applications/list.cgi";
        private static readonly string APP_CONTROL_CGI = "/axis-cgi/applications/control.cgi";
        private static readonly string APP_UPLOAD_CGI = "/axis-cgi/applications/upload.cgi";
        private static readonly string FIRMWARE_UPGRADE_CGI = "/axis-cgi/firmwareupgrade.cgi";
        private static readonly string LED_CONTROL_CGI = "/axis-cgi/ledcontrol.cgi";
        private static readonly string WLAN_SCAN_CGI = "/axis-cgi/wlanscan2/getnets.cgi";
        private static readonly string SERVER_REPORT_CGI = "/axis-cgi/serverreport.cgi";
        private static readonly string LICENSE_TXT = "/axis-release/license.txt";
        /// <summary>
        /// Wireless parameters are written only through UpdateParameters by SetWifiSetting and are
        /// never read back into DeviceInfo.
        /// </summary>
        private static readonly string PARAMETER_WIFI_SSID = "root.Network.Wireless.SSID";
        private static readonly string PARAMETER_WIFI_PSK = "root.Network.Wireless.PSK";

        /// <summary>
        /// Sent comma-joined as the "group" of param.cgi?action=list. Each name must also be a case
        /// in DeviceSetting.SetValue, or its value is read but dropped.
        /// </summary>
        private static readonly string[] SETTING_PARAMETERS =
        {
            Device.DeviceSetting.AXIS_PARAMETER_PROD_NUMBER,
            Device.DeviceSetting.AXIS_PARAMETER_FIRMWARE_VER,
            Device.DeviceSetting.AXIS_PARAMETER_ARCHITECTURE,
            Device.DeviceSetting.AXIS_PARAMETER_BOOT_PROTO,
            Device.DeviceSetting.AXIS_PARAMETER_IP_ADDRESS,
            Device.DeviceSetting.AXIS_PARAMETER_SUBNET_MASK,
            Device.DeviceSetting.AXIS_PARAMETER_DEFAULT_GW,
            Device.DeviceSetting.AXIS_PARAMETER_PRIMARY_DNS,
            Device.DeviceSetting.AXIS_PARAMETER_SECONDARY_DNS,
            Device.DeviceSetting.AXIS_PARAMETER_TIMEZONE,
            Device.DeviceSetting.AXIS_PARAMETER_FREQUENCY,
            Device.DeviceSetting.AXIS_PARAMETER_EXPOSURE,
        };

        /// <summary>
        /// Static, so every AxisDeviceService instance shares one lookup service and one
        /// downloader.
        /// </summary>
        private static SystemFirmwareResponseService ResponseService = new SystemFirmwareResponseService(new EvvoniaService());
        private static SystemFirmwareDownloadService DownloadService = new SystemFirmwareDownloadService();

        public AxisDeviceService() : base(DeviceVendor.AXIS, "root", "pass")
        {
        }

        /// <summary>
        /// A camera without a root password lets anyone create the root account; it gets the
        /// default password then. When that happened and reloadSetting is set, the settings are
        /// read again, as they could not be read before.
        /// </summary>
        public async Task SetDefaultRootPasswordIfNeeded(Device device, bool reloadSetting)
        {
            // Asks pwdgrp.cgi to add the root account with the default password, in the root group
            // with the listed secondary groups.
            var uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path(PWDGRP_CGI)
                .AppendParameter("action", "add")
                .AppendParameter("user", ROOT_USER)
                .AppendParameter("pwd", DEFAULT_ROOT_PASSWORD)
                .AppendParameter("grp", "root")
                .AppendParameter("sgrp", "admin:operator:viewer:ptz")
                .Build("&"));
            // Sent with empty credentials, because the account it creates does not exist yet.
            using (var res = await HttpRequests.GetAsync2(uri, "", ""))
            {
                // A failing status, or a body not starting with "Created account", ends the method
                // quietly with no exception and no reload. This also covers the usual case of an
                // account that already exists.
                if (!res.IsSuccessStatusCode || !(await res.Content.ReadAsStringAsync()).StartsWith("Created account"))
                {
                    return;
                }
            }
            LOGGER.Info("{0} : root password set to default.", device.Serial);
            if (reloadSetting)
            {
                // Replaces DeviceInfo as a whole, so values set on the old object are lost.
                device.DeviceInfo = await GetDeviceSetting(device);
            }
        }

        /// <summary>
        /// Starts (apply true) or stops the named package through control.cgi. The result is false
        /// when the camera answers with anything other than "OK", and also false as the failure
        /// value for ExecuteRequest.
        /// </summary>
        public async Task<bool> ExecuteApplicationAsync(Device device, bool apply, string appName)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(APP_CONTROL_CGI)
                    .AppendParameter("action", apply ? "start" : "stop")
                    .AppendParameter("package", appName)
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // The camera answers "OK", or "Error: n" with status 200.
                        var body = (await res.Content.ReadAsStringAsync()).Trim();
                        // The body is trimmed, then compared exactly, so "OK\n" passes and "Error:
                        // 4" is logged and gives false.
                        if (body != "OK")
                        {
                            LOGGER.Error("{0} : {1} {2}: {3}", device.Serial, apply ? "start" : "stop", appName, body);
                            return false;
                        }
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 is not returned as false. It is signalled by the shared exception
                        // instance, like every 401 in this class.
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error ExecuteApplicationAsync: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Uploads an application package and returns whether the transfer succeeded, the camera's
        /// answer ("OK" or "Error: n") and the exception that ended a failed transfer
        /// (WebException, or OperationCanceledException when the token was cancelled).
        /// </summary>
        public async Task<Tuple<bool, byte[], Exception>> UploadApplicationWithResponse(Device device, string filePath, CancellationToken token)
        {
            // Lives outside the lambda so the 401 WebException is still available when
            // ExecuteRequest gives back its null failure value.
            Exception refused = null;
            // Built once from the address at the time of the call. A later change to
            // device.IPAddress does not affect it.
            var uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path(APP_UPLOAD_CGI).Build("&"));
            // When ExecuteRequest yields null, the result becomes (false, null, refused), which
            // carries the 401 WebException if one was caught, or null otherwise.
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                // Uses a new WebClient for each call of the lambda. The registration makes
                // cancelling the token call CancelAsync, which ends the upload with a
                // WebException. Disposing the registration with the using stops later cancels from
                // reaching a disposed client.
                using (var client = new WebClient())
                using (token.Register(client.CancelAsync))
                {
                    // WebClient authenticates with NetworkCredential here rather than through
                    // HttpRequests.
                    client.Credentials = new NetworkCredential(ROOT_USER, info.Password);
                    try
                    {
                        // The reply is the camera's raw answer bytes, for example the ASCII text
                        // "OK".
                        var reply = await client.UploadFileTaskAsync(uri, filePath);
                        return Tuple.Create(true, reply, (Exception)null);
                    }
                    catch (WebException ex) when (token.IsCancellationRequested)
                    {
                        // The cancellation check is the first filter, so a cancel is reported as
                        // OperationCanceledException even when the cancel produced a 401-looking
                        // or other WebException.
                        return Tuple.Create(false, (byte[])null, (Exception)new OperationCanceledException(ex.Message, ex, token));
                    }
                    catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Keeps the exception before throwing, because the thrown shared instance
                        // carries no details of this request.
                        refused = ex;
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    catch (WebException ex)
                    {
                        LOGGER.Error(ex, "{0} : upload failed", device.Serial);
                        // Other WebExceptions, such as connection failures or non-401 statuses,
                        // are logged and returned as a failed tuple, not thrown.
                        return Tuple.Create(false, (byte[])null, (Exception)ex);
                    }
                }
            }, null) ?? Tuple.Create(false, (byte[])null, refused);
        }

        /// <summary>
        /// Reads the listed parameters, then the application list, into a new base DeviceSetting.
        /// Any failure yields CreateForbidden(), whose Permission is false.
        /// </summary>
        public override async Task<Device.DeviceSetting> GetDeviceSetting(Device device)
        {
            // Stays true unless the camera answers with success or 401.
            device.APIErrorPossibility = true;
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(PARAM_CGI)
                    .AppendParameter("action", "list")
                    .AppendParameter("group", string.Join(",", SETTING_PARAMETERS))
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // The base DeviceSetting is enough here, because the AXIS keys are handled
                        // by its own SetValue.
                        var setting = new Device.DeviceSetting()
                        {
                            Permission = true,
                            PasswordChanged = info.Password != DEFAULT_ROOT_PASSWORD
                        };
                        setting.From(await res.Content.ReadAsStringAsync());
                        // Agent and client versions come from the application list, read with the
                        // password that just worked.
                        SetEvvoniaApps(setting, await RequestApplicationList(ROOT_USER, info.Password, device.IPAddress));
                        // Cleared only after both the parameters and the application list were
                        // read.
                        device.APIErrorPossibility = false;
                        return setting;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 is a definite answer from the camera, so the flag is cleared
                        // before the exception is thrown.
                        device.APIErrorPossibility = false;
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error GetDeviceSetting: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, Device.DeviceSetting.CreateForbidden());
        }

        /// <summary>
        /// Writes the plain-text server report to outputPath, replacing any existing file. The
        /// result is false on failure.
        /// </summary>
        public override async Task<bool> GetServerReport(Device device, string outputPath)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SERVER_REPORT_CGI)
                    .AppendParameter("mode", "text")
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // A StreamWriter opened with append false truncates the file. The report
                        // is read fully into memory first.
                        using (var file = new StreamWriter(outputPath, false))
                        {
                            await file.WriteAsync(await res.Content.ReadAsStringAsync());
                        }
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error GetServerReport: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// list.cgi answers &lt;reply result="ok"&gt; with one &lt;application&gt; element per
        /// installed application; Status is "Running", "Stopped" or "Idle". The index is the
        /// package name, which control.cgi takes.
        /// </summary>
        protected override async Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip)
        {
            // The answer is parsed as XML, so a malformed body makes XDocument.Parse throw, and
            // that exception is not caught here.
            using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(ip).Path(APP_LIST_CGI).Build("&")), user, password))
            {
                if (res.IsSuccessStatusCode)
                {
                    var reply = XDocument.Parse(await res.Content.ReadAsStringAsync());
                    // Only direct children of the root named "application" are read. A missing
                    // attribute becomes null through the explicit string cast.
                    return reply.Root.Elements("application").Select(x => new DeviceApp()
                    {
                        Name = (string)x.Attribute("Name"),
                        NiceName = (string)x.Attribute("NiceName"),
                        Vendor = (string)x.Attribute("Vendor"),
                        Status = (string)x.Attribute("Status"),
                        Version = (string)x.Attribute("Version"),
                        Index = (string)x.Attribute("Name")
                    }).ToList();
                }
                else if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error RequestApplicationList: msg={0}", res.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }
        }

        /// <summary>
        /// onOff true starts CLIENT_APP_NAME and false stops it.
        /// </summary>
        public override async Task<bool> ExecuteApplication(Device device, bool onOff)
        {
            return await ExecuteApplicationAsync(device, onOff, CLIENT_APP_NAME);
        }

        /// <summary>
        /// Posts the package as the multipart field "packfil". The result is true only when the
        /// trimmed answer is exactly "OK".
        /// </summary>
        public override async Task<bool> UploadApplication(Device device, string filePath)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                try
                {
                    // The whole file is read into memory before the request is sent.
                    var content = CreateFileContent("packfil", filePath);
                    using (var res = await HttpRequests.PostAsync(new Uri(new CameraUrlBuilder(device.IPAddress).Path(APP_UPLOAD_CGI).Build("&")), content, ROOT_USER, info.Password))
                    {
                        if (res.IsSuccessStatusCode)
                        {
                            var body = (await res.Content.ReadAsStringAsync()).Trim();
                            if (body != "OK")
                            {
                                LOGGER.Error("{0} : upload refused: {1}", device.Serial, body);
                                return false;
                            }
                            return true;
                        }
                        else if (res.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw UnauthorizedDeviceAccessException.Instance;
                        }
                        else
                        {
                            LOGGER.Error("Error UploadApplication: msg={0}", res.ToString());
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                }
                catch (HttpRequestException)
                {
                    // Connection-level failures are reported as the same
                    // ErrorDeviceAccessException as a failing status.
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// The file goes as a multipart form field; the file name is the text after the last
        /// path separator.
        /// </summary>
        private static MultipartFormDataContent CreateFileContent(string name, string filePath)
        {
            // Name and file name are quoted by hand. "C:\pkg\app.eap" is sent as filename
            // "app.eap" inside quotes, with the binary octet-stream type.
            var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(File.ReadAllBytes(filePath));
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"" + name + "\"",
                FileName = "\"" + Path.GetFileName(filePath) + "\""
            };
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(fileContent);
            return content;
        }

        /// <summary>
        /// Sends param.cgi?action=update with the given parameters; the camera answers "OK", or
        /// "# Error: ..." when it refuses one.
        /// </summary>
        private async Task<bool> UpdateParameters(Device device, Dictionary<string, string> parameters)
        {
            // AppendAllParameter adds every pair to the query after action=update, so parameters
            // travel in the URL, not in a body.
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(PARAM_CGI)
                    .AppendParameter("action", "update")
                    .AppendAllParameter(parameters)
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        var body = (await res.Content.ReadAsStringAsync()).Trim();
                        // Any text other than "OK" after trimming counts as a refusal, including a
                        // partial one, and nothing is mirrored by the callers.
                        if (body != "OK")
                        {
                            LOGGER.Error("{0} : parameter update refused: {1}", device.Serial, body);
                            return false;
                        }
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error UpdateParameters: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Writes BootProto "dhcp". The local copy changes only after the camera accepts it, and
        /// the old IP fields are kept.
        /// </summary>
        public override async Task<bool> SetDHCPEnable(Device device)
        {
            var parameters = new Dictionary<string, string>
            {
                {Device.DeviceSetting.AXIS_PARAMETER_BOOT_PROTO, Device.DeviceSetting.AXIS_BOOTPROTO_DHCP}
            };
            if (!await UpdateParameters(device, parameters))
            {
                return false;
            }
            device.DeviceInfo.SetDHCPSetting();
            return true;
        }

        /// <summary>
        /// ip, subnetMask and defaultGateway must not be null, since ToString is called on each.
        /// Either DNS may be null.
        /// </summary>
        public override async Task<bool> SetIPAddress(Device device, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS)
        {
            var parameters = new Dictionary<string, string>
            {
                {Device.DeviceSetting.AXIS_PARAMETER_BOOT_PROTO, Device.DeviceSetting.AXIS_BOOTPROTO_FIXED_IP},
                {Device.DeviceSetting.AXIS_PARAMETER_IP_ADDRESS, ip.ToString()},
                {Device.DeviceSetting.AXIS_PARAMETER_SUBNET_MASK, subnetMask.ToString()},
                {Device.DeviceSetting.AXIS_PARAMETER_DEFAULT_GW, defaultGateway.ToString()}
            };
            // DNS servers left out stay as they are on the camera.
            if (primaryDNS != null)
            {
                parameters.Add(Device.DeviceSetting.AXIS_PARAMETER_PRIMARY_DNS, primaryDNS.ToString());
            }
            if (secondaryDNS != null)
            {
                parameters.Add(Device.DeviceSetting.AXIS_PARAMETER_SECONDARY_DNS, secondaryDNS.ToString());
            }
            if (!await UpdateParameters(device, parameters))
            {
                return false;
            }
            // Mirrors exactly what was written. BootProto "none" makes the local copy FixedIP, and
            // the IP, mask, gateway and any given DNS are updated through the same SetValue cases.
            foreach (var kvp in parameters)
            {
                device.DeviceInfo.SetValue(kvp.Key, kvp.Value);
            }
            // Later requests go to the new address.
            device.IPAddress = ip.ToString();
            // Null DNS arguments are logged as empty values.
            LOGGER.Info("IP Setting Done. model:{0}, serial:{1}, ip:{2}, subnet:{3}, gateway:{4}, primary_dns:{5}, secondary_dns:{6}",
                device.ModelName, device.Serial, ip, subnetMask, defaultGateway, primaryDNS, secondaryDNS);
            return true;
        }

        /// <summary>
        /// Flashes the status LED through the colors in turn, interval ms each, for duration
        /// seconds.
        /// </summary>
        public override async Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration)
        {
            // The JSON is built by concatenation from lowercased enum names. [Red, Green] with 500
            // and 10 gives "colors":["red","green"],"interval":500,"duration":10.
            var request = "{\"apiVersion\":\"1.0\",\"method\":\"setState\",\"params\":{\"led\":\"STATUS\",\"colors\":["
                + string.Join(",", colors.Select(x => "\"" + x.ToString().ToLower() + "\""))
                + "],\"interval\":" + interval + ",\"duration\":" + duration + "}}";
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                // The content is created inside the lambda, so each call of it sends its own
                // StringContent.
                var content = new StringContent(request, Encoding.UTF8, "application/json");
                using (var res = await HttpRequests.PostAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(LED_CONTROL_CGI).Build("&")), content, ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // A refused request is answered with an "error" member.
                        return !(await res.Content.ReadAsStringAsync()).Contains("\"error\"");
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error FlashingLED: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Returns the networks found by the camera's WLAN scan, each with its ASCII SSID and
        /// signal in dBm. The failure value is an empty list.
        /// </summary>
        public override async Task<List<WifiInfo>> FindAvailableWifis(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(WLAN_SCAN_CGI)
                    .AppendParameter("schemaversion", "1")
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        var serializer = new XmlSerializer(typeof(WlanScan2Response));
                        // The stream is deserialized into WlanScan2Response, and the cast with as
                        // gives null for any other type.
                        var response = serializer.Deserialize(await res.Content.ReadAsStreamAsync()) as WlanScan2Response;
                        // A scan that found nothing has no Net element.
                        return (response.Success.ScanSuccess.Nets ?? new List<WlanScan2Response.WlanNet>())
                            .Select(x => new WifiInfo { SSID = x.SSID.ASCII, Signal = x.SignalRX.DBm }).ToList();
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error FindAvailableWifis: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, new List<WifiInfo>());
        }

        /// <summary>
        /// Writes the SSID and PSK in one update. DeviceInfo is not changed.
        /// </summary>
        public override async Task<bool> SetWifiSetting(Device device, string ssid, string password)
        {
            return await UpdateParameters(device, new Dictionary<string, string>
            {
                {PARAMETER_WIFI_SSID, ssid},
                {PARAMETER_WIFI_PSK, password}
            });
        }

        /// <summary>
        /// Keys must be AXIS parameter names. A key that SetValue does not know is still written to
        /// the camera but leaves DeviceInfo unchanged.
        /// </summary>
        public override async Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList)
        {
            if (!await UpdateParameters(device, parameterList))
            {
                return false;
            }
            foreach (var kvp in parameterList)
            {
                device.DeviceInfo.SetValue(kvp.Key, kvp.Value);
            }
            return true;
        }

        /// <summary>
        /// Polls the application list up to 10 times, 5 seconds apart, until the client is
        /// installed, and stores its index and version.
        /// </summary>
        public override async Task<bool> ReadyInstallationStatus(Device device)
        {
            // Waits 5 seconds only after a round without a match, so a failing call takes at least
            // 50 seconds plus request time.
            for (int retry = 0; retry < 10; retry++)
            {
                foreach (var app in await GetApplicationList(device))
                {
                    // Only the camera's name is lowercased, so CLIENT_APP_NAME must be lowercase
                    // for any match.
                    if (app.Name.ToLower() == CLIENT_APP_NAME)
                    {
                        device.DeviceInfo.EvvoniaClientIndex = app.Index;
                        device.DeviceInfo.EvvoniaClientVersion = app.Version;
                        return true;
                    }
                }
                await Task.Delay(5000);
            }
            return false;
        }

        /// <summary>
        /// Delegates to UploadAndStartEvvoniaApplication on the base class.
        /// </summary>
        public override Task<bool> InstallEvvoniaApplication(Device device, string filePath)
        {
            return UploadAndStartEvvoniaApplication(device, filePath);
        }

        /// <summary>
        /// The client application takes its device token through its own CGI.
        /// </summary>
        public override async Task<bool> SetDeviceToken(Device device)
        {
            // Sends device.ServerInfo.DeviceToken as the "token" query parameter. ServerInfo must
            // be set. Any success status counts, and the body is not read.
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/local/" + CLIENT_APP_NAME + "/settoken.cgi")
                    .AppendParameter("token", device.ServerInfo.DeviceToken)
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error SetDeviceToken: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Authenticates with the current password and sets the new one through pwdgrp.cgi
        /// action=update.
        /// </summary>
        public override async Task<bool> ChangePassword(Device device, string password)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(PWDGRP_CGI)
                    .AppendParameter("action", "update")
                    .AppendParameter("user", ROOT_USER)
                    .AppendParameter("pwd", password)
                    .Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // The camera answers "Modified account root." or an error text.
                        if (!(await res.Content.ReadAsStringAsync()).StartsWith("Modified account"))
                        {
                            return false;
                        }
                        // Updated only on a confirmed change. Setting the default password again
                        // makes PasswordChanged false.
                        device.DeviceInfo.PasswordChanged = password != DEFAULT_ROOT_PASSWORD;
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error ChangePassword: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// factorydefault.cgi keeps the network settings; hardfactorydefault.cgi resets them too.
        /// The camera restarts afterwards.
        /// </summary>
        public override async Task<bool> ResetFactoryDefault(Device device, bool hard)
        {
            // Any success status counts as done, and the body is not checked.
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress)
                    .Path(hard ? "/axis-cgi/hardfactorydefault.cgi" : "/axis-cgi/factorydefault.cgi").Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error ResetFactoryDefault: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// The license text of the software on the camera; null when it cannot be read.
        /// </summary>
        public override async Task<string> GetLicenseString(Device device)
        {
            // Reads the license text from the camera's release folder. The failure value is null.
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(LICENSE_TXT).Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        return await res.Content.ReadAsStringAsync();
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error GetLicenseString: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, null);
        }

        /// <summary>
        /// Installs the system firmware the cloud recommends for the model, when it differs from
        /// the camera's. The camera restarts after the upload; it is polled, 5 seconds apart for
        /// up to 5 minutes, until it reports the new version.
        /// </summary>
        public override async Task<bool> UpgradeSystemFirmware(Device device, InitializeDeviceProgressDelegate callback = null)
        {
            // A no-op callback lets every step below report progress without null checks.
            if (callback == null)
            {
                callback = (dev, prog) => { };
            }
            // An empty or null URL means no upgrade is recommended. This counts as success.
            var url = await ResponseService.GetRecommendedFirmwareURL(device);
            if (string.IsNullOrEmpty(url))
            {
                callback(device, InitializeDeviceProgress.UpgradeSystemNotNeeded);
                return true;
            }
            // Version and hash come from separate lookups. The version is also the text the camera
            // must report at the end.
            var version = await ResponseService.GetRecommendedFirmwareVersion(device);
            var hash = await ResponseService.GetRecommendedFirmwareHash(device);
            // e.g. "AXIS M3085-V_11_0_89.bin" in the temp folder
            var filePath = Path.Combine(Path.GetTempPath(), "system_firm", $"{device.DeviceInfo.ProductNumber}_{version.Replace(".", "_")}.bin");

            callback(device, InitializeDeviceProgress.DownloadingSystemFw);
            // A failed download reports the download failure and stops before anything is sent to
            // the camera.
            if (!await DownloadService.Download(filePath, url))
            {
                callback(device, InitializeDeviceProgress.DownloadSystemFirmwareFailed);
                return false;
            }
            // An empty hash skips the check, so the file is used as downloaded.
            if (!string.IsNullOrEmpty(hash) && !Files.CheckHash(filePath, hash))
            {
                // A damaged file is not kept, or the next download would take it as done.
                File.Delete(filePath);
                callback(device, InitializeDeviceProgress.DownloadSystemFirmwareFailed);
                return false;
            }

            callback(device, InitializeDeviceProgress.UpgradingSystemFirmware);
            // A refused upload, or a non-"OK" answer, ends the upgrade without polling.
            if (!await UploadSystemFirmware(device, filePath))
            {
                callback(device, InitializeDeviceProgress.UpgradeSystemFirmwareFailed);
                return false;
            }
            // 60 rounds of 5 seconds give the 5 minutes. Each round waits first, so a camera still
            // on the old firmware right after upload is not read as finished.
            for (int i = 0; i != 60; ++i)
            {
                await Task.Delay(5000);
                try
                {
                    var setting = await GetDeviceSetting(device);
                    // The failure value of GetDeviceSetting has Permission false, so an
                    // unreachable camera keeps the loop going. The version's text must equal the
                    // cloud's version text exactly.
                    if (setting.Permission && setting.FirmwareVersion?.ToString() == version)
                    {
                        // DeviceInfo is replaced only when the new version is confirmed.
                        device.DeviceInfo = setting;
                        callback(device, InitializeDeviceProgress.UpgradeSystemFirmwareSucceeded);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The camera does not answer while it restarts.
                }
            }
            // Reached when the camera never reported the expected version within the polling time.
            callback(device, InitializeDeviceProgress.UpgradeSystemFirmwareFailed);
            return false;
        }

        /// <summary>
        /// Posts the firmware as the multipart field "fileData" to firmwareupgrade.cgi with
        /// type=normal. The result is true only when the trimmed answer is exactly "OK".
        /// </summary>
        private async Task<bool> UploadSystemFirmware(Device device, string filePath)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                try
                {
                    var content = CreateFileContent("fileData", filePath);
                    using (var res = await HttpRequests.PostAsync(new Uri(new CameraUrlBuilder(device.IPAddress).Path(FIRMWARE_UPGRADE_CGI)
                        .AppendParameter("type", "normal")
                        .Build("&")), content, ROOT_USER, info.Password))
                    {
                        if (res.IsSuccessStatusCode)
                        {
                            var body = (await res.Content.ReadAsStringAsync()).Trim();
                            if (body != "OK")
                            {
                                LOGGER.Error("{0} : firmware refused: {1}", device.Serial, body);
                                return false;
                            }
                            return true;
                        }
                        else if (res.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw UnauthorizedDeviceAccessException.Instance;
                        }
                        else
                        {
                            LOGGER.Error("Error UploadSystemFirmware: msg={0}", res.ToString());
                            throw ErrorDeviceAccessException.Instance;
                        }
                    }
                }
                catch (HttpRequestException)
                {
                    // Connection failures during the upload become ErrorDeviceAccessException,
                    // like non-401 failing statuses.
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }
    }
}
