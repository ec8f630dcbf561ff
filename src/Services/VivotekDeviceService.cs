/*
 * Discovers a network camera at an IP address, reads and writes its settings through HTTP CGI
 * endpoints, and installs, starts and checks an agent application package on it. It can also
 * upgrade the system firmware and format the SD card. Almost every device call is written as a
 * lambda and passed to ExecuteRequest. ExecuteRequest tries a list of root passwords in order,
 * retries a password after transient errors and moves to the next one on HTTP 401. If every
 * password fails it returns a default value the caller chose. The lambdas report failure by
 * throwing UnauthorizedDeviceAccessException or ErrorDeviceAccessException, and InitializeDevice
 * chains the steps in a fixed order: secure the root account, apply default settings, install and
 * wait for the agent, then write the token and switch the root password to it.
 */
using NLog;
using JalveRen.Configures;
using JalveRen.Constants;
using JalveRen.Exceptions;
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
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace JalveRen.Services
{
    public class VivotekDeviceService : DeviceServiceBase
    {
        /// <summary>
        /// getparam.cgi answers with one name='value' line for each parameter named in the query
        /// string, and ParseParamString reads that format. setparam.cgi writes every name=value
        /// pair given in its query string.
        /// </summary>
        private static readonly string GET_PARAM_CGI = "/cgi-bin/admin/getparam.cgi";
        private static readonly string SET_PARAM_CGI = "/cgi-bin/admin/setparam.cgi";
        /// <summary>
        /// Account editing endpoint. Only ChangePassword uses it, to set the root account's
        /// password.
        /// </summary>
        private static readonly string EDIT_ACCOUNT_CGI = "/cgi-bin/admin/editaccount.cgi";

        /// <summary>
        /// Application slot parameters are named prefix + slot number + "_" + suffix.
        /// GetVadpModuleQuery builds the names and RequestApplicationList reads them.
        /// </summary>
        private static readonly string VADP_MODULE_PREFIX = "vadp_module_i";
        /// <summary>
        /// IsNeedUploadPirEventScript uploads the PIR script only while this value reads empty.
        /// UploadEventScriptFile sets it to pir2di after a successful upload, and
        /// RemoveFlash2Directory resets it to empty.
        /// </summary>
        private static readonly string VADP_CUSTOM_EVENT_NAME0 = "event_customtaskfile_i0_name";
        private static readonly string VADP_PIR_ENABLE_NAME = "pir_enable";
        /// <summary>
        /// Suffixes queried for each application slot in one request. The parser in
        /// RequestApplicationList copies name, vendor, version and status into DeviceApp fields.
        /// </summary>
        private static readonly List<string> VADP_MODULE_SUFFIX = new List<string>()  {
                         "status",
                         "vendor",
                         "version",
                         "licence",
                         "name"
                        };
        /// <summary>
        /// Written in a single setparam request by ConfigureStream3ForPelteza, and only when the
        /// firmware customized id is PELTEZA. Every key addresses stream s2 of channel c0.
        /// </summary>
        private static readonly Dictionary<string, string> STREAM3_SETTING_FOR_PELTEZA = new Dictionary<string, string>() {
            {"videoin_c0_s2_codectype", "h264"},
            {"videoin_c0_s2_resolution", "640x360"},
            {"videoin_c0_s2_h264_intraperiod", "1000"},
            {"videoin_c0_s2_h264_ratecontrolmode", "cbr"},
            {"videoin_c0_s2_h264_cbr_quant", "4"},
            {"videoin_c0_s2_h264_bitrate", "512000"},
            {"videoin_c0_s2_h264_maxframe", "15"},
            {"videoin_c0_s2_h264_prioritypolicy", "imagequality"},
            {"videoin_c0_s2_h264_smartq_enable", "1"},
            {"videoin_c0_s2_h264_dintraperiod_enable", "0"},
            {"videoin_c0_s2_smartfps_enable", "0"},
            {"videoin_c0_s2_h264_smartstream2_enable", "0"}
        };

        /// <summary>
        /// Firmware upload endpoint. UploadSystemFirmware posts to it with Basic authentication
        /// first and falls back to Digest when the camera answers 401.
        /// </summary>
        private static readonly string UPGRADE_SYSTEM_FIRMWARE_CGI = "/cgi-bin/admin/upgrade.cgi";
        /// <summary>
        /// These helpers are static, so every instance of this service shares one of each.
        /// ResponseService supplies the recommended firmware URL and version, and DownloadService
        /// stores the image at a local path.
        /// </summary>
        private static SystemFirmwareResponseService ResponseService = new SystemFirmwareResponseService(new EvvoniaService());
        private static SystemFirmwareDownloadService DownloadService = new SystemFirmwareDownloadService();

        /// <summary>
        /// Holds the last step that InitializeDevice or UpgradeSystemFirmwareAsync reached.
        /// InitializeDevice writes it into the error log when an exception aborts the run, so the
        /// log shows which step failed.
        /// </summary>
        private InitializeDeviceProgress Progress { get; set; }

        /// <summary>
        /// Event script with one event on an all-week, all-day schedule. Its process runs a shell
        /// command that deletes everything under /mnt/flash2 on the camera. RemoveFlash2Directory
        /// uploads it.
        /// </summary>
        private static readonly XDocument RemoveFlash2Xml = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(new XElement("eventmgr", new XAttribute("version", "0102"),
                new XElement("maxprocess", "2"),
                new XElement("schedule", new XAttribute("id", "0"),
                    new XElement("duration",
                        new XElement("weekday", "0-6"),
                        new XElement("time", "00:00:00-23:59:59")
                    )
                ),
                new XElement("event", new XAttribute("id", "0"),
                    new XElement("scheduleno", "0"),
                    new XElement("delay", "-1"),
                    new XElement("process", "/bin/sh -c \"rm -rf /mnt/flash2/*;\""),
                    new XElement("priority", "250")
                )
        )));
        /// <summary>
        /// Event script tied to the PIR sensor's trigger status. Its process sets di_i0_normalstate
        /// low, sleeps 3 seconds, sets it back high and writes a log line, so each PIR trigger is
        /// turned into a digital input state change. UploadEventScriptFile uploads it during
        /// installation.
        /// </summary>
        private static readonly XDocument PirEventXml = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(new XElement("eventmgr", new XAttribute("version", "0102"),
                new XElement("maxprocess", "1"),
                new XElement("schedule", new XAttribute("id", "0"),
                    new XElement("duration",
                        new XElement("weekday", "0,1,2,3,4,5,6"),
                        new XElement("time", "00:00:00-23:59:59")
                    )
                ),
                new XElement("pir", new XAttribute("condition", "0"),
                    new XElement("status", new XAttribute("id", "0"), "trigger")
                ),
                new XElement("event", new XAttribute("id", "0"),
                    new XElement("description", "PIR trigger"),
                    new XElement("scheduleno", "0"),
                    new XElement("condition", "c0"),
                    new XElement("delay", "10"),
                    new XElement("trylater", "0"),
                    new XElement("priority", "250"),
                    new XElement("process",
                        "/bin/sh -c \"confclient -s di_i0_normalstate=low -p 99; sleep 3; confclient -s di_i0_normalstate=high -p 99; usr/bin/logger -p info \\\"shockalarm\\\"\"")
                )))
        );

        /// <summary>
        /// Model IDs with different handling in two places. ExecuteRequest and ChangePassword
        /// shorten passwords longer than 16 characters for these models to "a0" plus the first 14
        /// characters, instead of just the first 16. SetDeviceToken also sends the token to a
        /// different path for them.
        /// </summary>
        private static readonly HashSet<string> SECURE_PASS_REQUIRED_MODEL = new HashSet<string> {
            "vvtk-FD9389-EHV-v2",
            "pelteza-DV-C2430"
        };

        /// <summary>
        /// Example: number 2 and suffix "version" give "vadp_module_i2_version".
        /// </summary>
        private static string GetVadpModuleQuery(int number, string suffix)
        {
            return VADP_MODULE_PREFIX + number.ToString() + "_" + suffix;
        }

        /// <summary>
        /// Turns a response of name=value lines into a dictionary. Lines without '=' are skipped,
        /// and single quotes are removed from values.
        /// </summary>
        private static Dictionary<string, string> ParseParamString(string paramString, string splitterStr = "\r\n")
        {
            var dict = new Dictionary<string, string>();
            // Example: "a='1'\r\nb='2'\r\n" gives a → 1 and b → 2. The default separator is CRLF.
            // The lsctrl.cgi callers pass "\n" because their responses use bare newlines.
            foreach (var line in paramString.Split(new string[] { splitterStr }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Contains('='))
                {
                    // The split is on every '=', and only the text between the first and second
                    // '=' is kept, so "a=b=c" stores a → b. A key that appears twice makes
                    // Dictionary.Add throw ArgumentException.
                    var kv = line.Split('=');
                    dict.Add(kv[0], kv[1].Replace("'", string.Empty));
                }
            }
            return dict;
        }

        public VivotekDeviceService() : base(DeviceVendor.VIVOTEK, "root", "<DEFAULT_ROOT_PASSWORD>", "safieclient", "safieagent", 5)
        {
        }

        /// <summary>
        /// Looks up the camera at ip in up to three attempts, stopping at the first one that yields
        /// a Device. The first asks getparam.cgi for product number and serial as root with an
        /// empty password. The second repeats the query with DEFAULT_ROOT_PASSWORD. The last uses
        /// the vendor discovery service. Returns null when all three fail.
        /// </summary>
        public override async Task<Device> DiscoverDeviceWithAddress(string ip, string model = null, string serial = null)
        {
            // A model without either recognized prefix gets the first prefix added before the
            // LocalHybrid model check below compares it.
            if (!string.IsNullOrEmpty(model) && !model.StartsWith("VIVOTEK ") && !model.StartsWith("PELTEZA "))
            {
                model = "VIVOTEK " + model;
            }

            // In LocalHybrid kitting, a model not in localHybridAvailableModels is rejected before
            // any request is sent.
            if (AppConfig.Instance.KittingType == E_KittingType.LocalHybrid
            && !localHybridAvailableModels.Contains(model))
            {
                return null;
            }

            Device result = null;
            var urlBuilder = new CameraUrlBuilder(ip);
            var url = urlBuilder.Path(GET_PARAM_CGI)
                .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_PROD_NUMBER, "&")
                .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_SERIALNUMBER, "&")
                .Build("&");
            var uri = new System.Uri(url);
            try
            {
                // First attempt, with an empty password. On a 2xx both parameters are parsed, and
                // the model id is translated into a model name.
                var responseMessage = await HttpRequests.GetAsync2(uri, ROOT_USER, "");
                if (responseMessage.IsSuccessStatusCode)
                {
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();
                    var dict = ParseParamString(responseContent);

                    // Both parameters must be present. If either is missing, result stays null and
                    // the next attempt runs.
                    if (dict.TryGetValue(Device.DeviceSetting.VIVOTEK_PARAMETER_PROD_NUMBER, out var modelId) &&
                        dict.TryGetValue(Device.DeviceSetting.VIVOTEK_PARAMETER_SERIALNUMBER, out var serial2))
                    {
                        result = new Device()
                        {
                            Serial = serial2,
                            IPAddress = ip,
                            ModelName = VivotekDiscoveredDevice.TranslateModelName(modelId),
                            Dest = "0.0.0.0"
                        };
                    }
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized
                    && !string.IsNullOrEmpty(model)
                    && !string.IsNullOrEmpty(serial))
                {
                    // On a 401 a Device is still built, but only when the caller supplied both
                    // model and serial. In that case those caller values stand in for the ones the
                    // camera would not reveal.
                    result = new Device()
                    {
                        Serial = serial,
                        IPAddress = ip,
                        ModelName = model,
                        Dest = "0.0.0.0"
                    };
                }
            }
            catch (System.Exception)
            {
                // Any exception, including network failures and a duplicate key in
                // ParseParamString, only leads on to the next attempt.
                result = null;
            }

            if (result == null)
            {
                try
                {
                    // Same query and parsing as the first attempt, now with DEFAULT_ROOT_PASSWORD.
                    var responseMessage = await HttpRequests.GetAsync2(uri, ROOT_USER, DEFAULT_ROOT_PASSWORD);
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        var responseContent = await responseMessage.Content.ReadAsStringAsync();
                        var dict = ParseParamString(responseContent);

                        if (dict.TryGetValue(Device.DeviceSetting.VIVOTEK_PARAMETER_PROD_NUMBER, out var modelId) &&
                            dict.TryGetValue(Device.DeviceSetting.VIVOTEK_PARAMETER_SERIALNUMBER, out var serial2))
                        {
                            result = new Device()
                            {
                                Serial = serial2,
                                IPAddress = ip,
                                ModelName = VivotekDiscoveredDevice.TranslateModelName(modelId),
                                Dest = "0.0.0.0"
                            };
                        }
                    }
                    else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized
                        && !string.IsNullOrEmpty(model)
                        && !string.IsNullOrEmpty(serial))
                    {
                        result = new Device()
                        {
                            Serial = serial,
                            IPAddress = ip,
                            ModelName = model,
                            Dest = "0.0.0.0"
                        };
                    }
                }
                catch (System.Exception)
                {
                    result = null;
                }
            }

            if (result == null)
            {
                // Last resort is the vendor discovery service. ProgressCallback is attached so its
                // progress events are passed on.
                var svr = DiscoverServiceFactory.Factory(VENDOR);
                svr.ProgressUpdate += ProgressCallback;
                IDiscoveredDevice discovered = await svr.DiscoverAddress(ip, ROOT_USER, DEFAULT_ROOT_PASSWORD, 1000);
                if (discovered != null)
                {
                    result = new Device()
                    {
                        Serial = discovered.SerialNumber,
                        IPAddress = discovered.InvalidIPAddress != "yes" ? discovered.IPAddress : discovered.LinklocalAddress,
                        ModelName = discovered.GetModelName(),
                        Dest = discovered.Destination
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the ordered list of credentials that ExecuteRequest walks through. The device
        /// token comes first when the server info has one, then an empty password, then
        /// defaultPass. Every entry starts with Authorized false.
        /// </summary>
        protected override List<AccessInfo> GetAccessInfos(Device device, string defaultPass)
        {
            var accessInfo = new List<AccessInfo>() {
                new AccessInfo() {
                    Authorized = false,
                    Password = ""
                },
                new AccessInfo() {
                    Authorized = false,
                    Password = defaultPass
                }
            };

            if (device.ServerInfo != null
                && device.ServerInfo.DeviceToken != null)
            {
                // The token goes at the front because InitializeDevice's last step makes the token
                // the root password. An initialized camera is then reached on the first try
                // instead of after two 401s.
                accessInfo.Insert(0, new AccessInfo()
                {
                    Authorized = false,
                    Password = device.ServerInfo.DeviceToken
                });
            }

            return accessInfo;
        }

        /// <summary>
        /// Runs func with one credential after another until func returns without throwing, and
        /// returns that value. Returns defaultValue when every credential is rejected or runs out
        /// of retries.
        /// </summary>
        protected override async Task<T> ExecuteRequest<T>(Device device, RequestToDevice<T> func, T defaultValue, AccessInfo accessInfo = null)
        {
            List<AccessInfo> info = null;

            if (accessInfo == null)
            {
                // Without an explicit credential the full list from GetAccessInfos is tried,
                // ending with DEFAULT_ROOT_PASSWORD. A given accessInfo is the only credential
                // tried.
                info = GetAccessInfos(device, DEFAULT_ROOT_PASSWORD);
            }
            else
            {
                info = new List<AccessInfo> {
                    accessInfo
                };
            }

            foreach (var i in info)
            {
                // Each credential gets up to MAX_RETRY attempts. Only ErrorDeviceAccessException
                // uses up a retry.
                for (int retry = 0; retry < MAX_RETRY; retry++)
                {
                    // Passwords longer than 16 characters are shortened. Example: the 20-character
                    // "abcdefghijklmnopqrst" becomes "abcdefghijklmnop", or "a0abcdefghijklmn" for
                    // a SECURE_PASS_REQUIRED_MODEL id. Passwords of 16 characters or fewer pass
                    // unchanged. ChangePassword applies the same rule, so the password it sets
                    // matches what is presented here later.
                    AccessInfo newinfo = new AccessInfo()
                    {
                        Authorized = i.Authorized,
                        Password = i.Password.Length > 16 ? !SECURE_PASS_REQUIRED_MODEL.Contains(device.Model.ID) ? i.Password.Substring(0, 16) : "a0" + i.Password.Substring(0, 14) : i.Password,
                    };
                    try
                    {
                        // Any value func returns normally ends the whole search, false or an empty
                        // result included. Only thrown exceptions lead to another attempt.
                        return await func?.Invoke(newinfo);
                    }
                    catch (UnauthorizedDeviceAccessException)
                    {
                        // The credential was rejected. Its remaining retries are skipped and the
                        // next credential in the list is tried.
                        break;
                    }
                    catch (ErrorDeviceAccessException)
                    {
                        // Transient device error: wait one second and retry the same credential.
                        // After MAX_RETRY such errors the loop moves on to the next credential.
                        await Task.Delay(1000);
                        continue;
                    }
                    catch (TaskCanceledException e)
                    {
                        // Cancellation is logged and rethrown, ending all attempts. The next catch
                        // does the same for any other exception type.
                        LOGGER.Error(e, $"catch {nameof(TaskCanceledException)}");
                        throw e;
                    }
                    catch (System.Exception e)
                    {
                        LOGGER.Error(e, $"catch exception");
                        throw e;
                    }
                }
            }
            // Reached only after every credential was rejected or used up its retries.
            return defaultValue;
        }

        /// <summary>
        /// Reads time zone, frequency, exposure, network, identity and firmware parameters, then
        /// the installed application list. Returns a setting with Permission true, or
        /// CreateForbidden() when no credential works.
        /// </summary>
        public override async Task<Device.DeviceSetting> GetDeviceSetting(Device device)
        {
            // The flag is set before trying. Success or a 401 clears it, so it stays true only
            // when every attempt ended with some other failure.
            device.APIErrorPossibility = true;
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var urlBuilder = new CameraUrlBuilder(device.IPAddress);
                var url = urlBuilder.Path(GET_PARAM_CGI)
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_TIMEZONE, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_FREQUENCY, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_EXPOSURE, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_BOOT_PROTO, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_IP_ADDRESS, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_SUBNET_MASK, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_DEFAULT_GW, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_PRIMARY_DNS, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_SECONDARY_DNS, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_PROD_NUMBER, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_EXTENDED_MODEL_NAME, "&")
                    .AppendParameterSingle(Device.DeviceSetting.VIVOTEK_PARAMETER_FIRMWARE_VER, "&")
                    .Build("&");

                var uri = new Uri(url);

                var responseMessage = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    // PasswordChanged reflects which credential worked. It is false only when the
                    // empty password entry from GetAccessInfos got through.
                    Device.DeviceSetting setting = new VivotekDeviceSetting()
                    {
                        Permission = true,
                        PasswordChanged = !string.IsNullOrEmpty(info.Password)
                    };
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();
                    // Fills the setting from the raw getparam response text.
                    setting.From(responseContent);
                    // The application list is fetched with the same password. A 401 or error it
                    // throws goes into ExecuteRequest the same way the getparam result would, so a
                    // failed listing rejects or retries the whole read.
                    SetEvvoniaApps(setting, await RequestApplicationList(ROOT_USER, info.Password, device.IPAddress));

                    device.APIErrorPossibility = false;
                    return setting;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    device.APIErrorPossibility = false;
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error GetDeviceSetting: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, Device.DeviceSetting.CreateForbidden(), null);
        }

        /// <summary>
        /// Reads any list of named parameters and returns the parsed dictionary. Returns null when
        /// every credential fails, so callers must handle null.
        /// </summary>
        private async Task<Dictionary<string, string>> GetParams(Device device, List<string> parameters)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var urlBuilder = new CameraUrlBuilder(device.IPAddress).Path(GET_PARAM_CGI);
                foreach (string p in parameters)
                {
                    // Each name is appended as a bare query item. getparam.cgi returns the value
                    // for each name listed.
                    urlBuilder.AppendParameterSingle(p, "&");
                }
                var uri = new Uri(urlBuilder.Build("&"));

                var responseMessage = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();
                    return ParseParamString(responseContent);
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    device.APIErrorPossibility = false;
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error GetDeviceSetting: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, null, null);
        }

        /// <summary>
        /// Downloads the camera's system log from syslog.cgi and writes its text to outputPath. An
        /// existing file is overwritten because append is false. Returns false when no credential
        /// succeeds.
        /// </summary>
        public override async Task<bool> GetServerReport(Device device, string outputPath)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var urlBuilder = new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/syslog.cgi");                
                var uri = new Uri(urlBuilder.Build("&"));

                var responseMessage = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    using (StreamWriter file = new StreamWriter(outputPath, false))
                    {
                        var responseContent = await responseMessage.Content.ReadAsStringAsync();
                        await file.WriteAsync(responseContent);
                    }
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error GetDeviceSetting: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Lists the applications in slots 0 to 9 using the credentials passed in, with no retry of
        /// its own. Callers wrap it in ExecuteRequest. Any failed request throws, so a partial list
        /// is never returned.
        /// </summary>
        protected override async Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip)
        {
            List<DeviceApp> ret = new List<DeviceApp>();
            // Only the status of this first request is used. On 2xx the per-slot queries follow,
            // and 401 or any other code throws before any slot is read.
            using (var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(ip).Path(GET_PARAM_CGI).AppendParameterSingle("vadp_module_number", "&").Build("&")), user, password))
            {
                if (responseMessage.IsSuccessStatusCode)
                {
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();

                    // Ten fixed slots are queried, one request each. Each 2xx adds an entry, so a
                    // completed listing has ten entries, filled with whatever values the camera
                    // reports for each slot.
                    for (int i = 0; i < 10; i++)
                    {

                        var urlB = new CameraUrlBuilder(ip).Path(GET_PARAM_CGI);
                        foreach (var suffix in VADP_MODULE_SUFFIX)
                        {
                            urlB.AppendParameterSingle(GetVadpModuleQuery(i, suffix), "&");
                        }
                        using (var res = await HttpRequests.GetAsync2(new Uri(urlB.Build("&")), user, password))
                        {
                            if (res.IsSuccessStatusCode)
                            {
                                var rc = await res.Content.ReadAsStringAsync();
                                var app = new DeviceApp();
                                foreach (var kvp in ParseParamString(rc))
                                {
                                    // Keys are matched by substring, in this order. Example:
                                    // "vadp_module_i4_name" with value "My App" sets Name and
                                    // NiceName to "MyApp", because spaces are removed.
                                    if (kvp.Key.Contains("name"))
                                    {
                                        app.Name = kvp.Value.Replace(" ", string.Empty);
                                        app.NiceName = app.Name;
                                    }
                                    else if (kvp.Key.Contains("vendor"))
                                    {
                                        app.Vendor = kvp.Value;
                                    }
                                    else if (kvp.Key.Contains("version"))
                                    {
                                        app.Version = kvp.Value;
                                    }
                                    else if (kvp.Key.Contains("status"))
                                    {
                                        // Only "on" counts as running. Any other status value is
                                        // stored as stopped.
                                        app.Status = kvp.Value == "on" ? "running" : "stopped";
                                    }
                                }
                                // The slot number becomes the app's Index. vadpctrl.cgi takes it
                                // as idx to start, stop or remove that application.
                                app.Index = i.ToString();
                                ret.Add(app);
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
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error RequestApplicationList: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }
            return ret;
        }

        /// <summary>
        /// Starts the agent (cmd=start) or stops it (cmd=stop) through vadpctrl.cgi. The slot is
        /// taken from DeviceInfo.EvvoniaAgentIndex, which ReadyInstallationStatus records.
        /// </summary>
        public override async Task<bool> ExecuteApplication(Device device, bool onOff)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/vadpctrl.cgi").AppendParameter("cmd", onOff ? "start" : "stop").AppendParameter("idx", device.DeviceInfo.EvvoniaAgentIndex).Build("&")), ROOT_USER, info.Password))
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
                        LOGGER.Error("Error ExecuteApplication: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Uploads the package as a multipart form. Returns true only when the response body
        /// contains the success text. A 2xx body without that text throws
        /// ErrorDeviceAccessException, so the upload is retried after a second.
        /// </summary>
        public override async Task<bool> UploadApplication(Device device, string filePath)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                try
                {
                    // The form is rebuilt inside the lambda, so each attempt opens the file again.
                    var content = CreateVadpContent(filePath);
                    var responseMessage = await HttpRequests.PostAsync(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/upload_vadp.cgi").Build("&")), content, ROOT_USER, info.Password);
                    if (responseMessage.IsSuccessStatusCode)
                    {                        
                        LOGGER.Info(await responseMessage.Content.ReadAsStringAsync());
                        if ((await responseMessage.Content.ReadAsStringAsync()).Contains("Upload VADP package successfully"))
                        {
                            return true;
                        }
                        throw ErrorDeviceAccessException.Instance;
                    }
                    else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error GetDeviceSetting: msg={0}", responseMessage.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
                catch (HttpRequestException)
                {
                    // Transport failures become ErrorDeviceAccessException, so ExecuteRequest
                    // waits and retries instead of rethrowing.
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Fallback upload that posts the raw file bytes as the request body.
        /// InstallEvvoniaApplication uses it when the multipart upload returns false.
        /// </summary>
        protected async Task<bool> UploadApplicationRawBody(Device device, string filePath)
        {
            byte[] data = null;
            // The file is read once, before the retry loop, so every attempt sends the same bytes
            // from memory.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                data = new byte[fileStream.Length];
                fileStream.Read(data, 0, data.Length);
            }

            var contentType = "application/x-www-form-urlencoded";
            var headers = new Dictionary<String, String>();
            // Built by hand over plain http instead of through CameraUrlBuilder.
            var uri = new Uri(@"http://" + device.IPAddress + "/cgi-bin/admin/upload_vadp.cgi");

            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                try
                {
                    var responseMessage = await HttpRequests.PostAsync2(uri, contentType, headers, data, ROOT_USER, info.Password);
                    if (responseMessage.IsSuccessStatusCode && responseMessage.Content != null)
                    {
                        LOGGER.Info(await responseMessage.Content.ReadAsStringAsync());
                        if ((await responseMessage.Content.ReadAsStringAsync()).Contains("Upload VADP package successfully"))
                        {
                            return true;
                        }
                        throw ErrorDeviceAccessException.Instance;
                    }
                    else if (responseMessage.Content == null
                        || responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A response without content is treated like a 401, so the next credential
                        // is tried.
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error GetDeviceSetting: msg={0}", responseMessage.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
                catch (HttpRequestException)
                {
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Removes one application slot with cmd=remove. Returns true only when the body contains
        /// "is deleted". A 2xx without that text returns false at once, with no retry.
        /// </summary>
        private async Task<bool> RemoveApplication(Device device, DeviceApp app)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/vadpctrl.cgi").AppendParameter("cmd", "remove").AppendParameter("idx", app.Index).Build("&")), ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        return (await res.Content.ReadAsStringAsync()).Contains("is deleted");
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Builds a form with a single file part named uploadVadp and type application/x-gzip. The
        /// file name is the text after the last '/', so a path without '/' is sent whole as the
        /// name.
        /// </summary>
        private static MultipartFormDataContent CreateVadpContent(string filePath)
        {
            MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent("----WebKitFormBoundary0JLjTkSxC8hAnISi");

            var streamContent = new StreamContent(File.OpenRead(filePath));
            streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"uploadVadp\"",
                FileName = "\"" + filePath.Split('/').Last() + "\""
            };
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-gzip");

            multipartFormDataContent.Add(streamContent);
            return multipartFormDataContent;
        }

        /// <summary>
        /// Uploads RemoveFlash2Xml as the event script, waits five seconds, then clears the custom
        /// event task name. Returns false when the camera's reply lacks its check text.
        /// </summary>
        private async Task<bool> RemoveFlash2Directory(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent("------------------------0098f8e2033e1e91");

                var eventScriptContent = new StringContent(RemoveFlash2Xml.ToString(), Encoding.UTF8, "application/xml");
                multipartFormDataContent.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
                eventScriptContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"UploadEventScriptFile\"",
                    FileName = "\"script.xml\"",
                };
                multipartFormDataContent.Add(eventScriptContent);
                using (var res = await HttpRequests.PostAsync(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/eventscript.cgi").Build("&")), multipartFormDataContent, ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // A 2xx body without "Checking End" counts as the script not being
                        // accepted. The method returns false at once, and the setparam step below
                        // is skipped.
                        if (!(await res.Content.ReadAsStringAsync()).Contains("Checking End"))
                        {
                            return false;
                        }
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        throw ErrorDeviceAccessException.Instance;
                    }
                }

                // Fixed five-second pause between accepting the script and clearing the task name.
                await Task.Delay(5000);
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendParameter(VADP_CUSTOM_EVENT_NAME0, "")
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
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Uploads scriptFile as eventscript.cgi's script.xml, then records the custom event task
        /// name as pir2di. Returns false when the reply lacks "Checking End".
        /// </summary>
        private async Task<bool> UploadEventScriptFile(Device device, XDocument scriptFile)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                string boundary = "------------------------0098f8e2033e1e91";
                // The multipart body is written out by hand: opening boundary, part headers, a
                // blank line, the XML, then the closing boundary ending in "--". CRLF separates
                // the lines, as the multipart format requires.
                string content = "--" + boundary + "\r\nContent-Disposition:form-data;name=\"UploadEventScriptFile\";filename=\"script.xml\"\r\nContent-Type:text/xml\r\n\r\n" + scriptFile.ToString() + "\r\n--" + boundary + "--\r\n";

                byte[] data = System.Text.Encoding.UTF8.GetBytes(content);
                // The Content-Type header must carry the same boundary string that separates the
                // body parts, or the server cannot split them.
                string contentType = "multipart/form-data; boundary=" + boundary;
                var headers = new Dictionary<string, string>();
                var uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/eventscript.cgi").Build("&"));
                using (var res = await HttpRequests.PostAsync2(uri, contentType, headers, data, ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        if (!(await res.Content.ReadAsStringAsync()).Contains("Checking End"))
                        {
                            return false;
                        }
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        throw ErrorDeviceAccessException.Instance;
                    }
                }

                // Once the name is pir2di, IsNeedUploadPirEventScript returns false, so later
                // installs do not upload the script again.
                uri = new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendParameter(VADP_CUSTOM_EVENT_NAME0, "pir2di")
                    .Build("&"));
                using (var res = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password))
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
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// True only when both parameters came back and the custom event task name is empty. A null
        /// dictionary (every credential failed), fewer than two entries or a set name gives false,
        /// and installation goes on without the script.
        /// </summary>
        private async Task<bool> IsNeedUploadPirEventScript(Device device)
        {
            var dict = await GetParams(device, new List<string> { VADP_PIR_ENABLE_NAME, VADP_CUSTOM_EVENT_NAME0 });
            if (dict == null || dict.Count != 2)
            {
                return false;
            }

            return dict.TryGetValue(VADP_CUSTOM_EVENT_NAME0, out var value)
                && string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Acts only when FirmCustomizedId is None: lists the applications and removes each one
        /// whose name is one of three fixed names. Stops and returns false at the first failed
        /// removal. Other firmware returns true without any request.
        /// </summary>
        private async Task<bool> RemoveDefaultApplicationIfNeeded(Device device)
        {
            if (((device.DeviceInfo as VivotekDeviceSetting).FirmCustomizedId == VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.None))
            {
                // The listing falls back to an empty list, so a failed listing removes nothing and
                // the method returns true.
                var apps = await ExecuteRequest(device, async (info) =>
                {
                    return await RequestApplicationList(ROOT_USER, info.Password, device.IPAddress);
                }, new List<DeviceApp>(), null);
                if (apps != null && apps.Count > 0)
                {
                    foreach (var app in apps)
                    {
                        if (app.Name == "Stratocast" || app.Name == "VIVOCloud" || app.Name == "GENETEC")
                        {
                            if (!await RemoveApplication(device, app))
                            {
                                LOGGER.Error("Remove {0} failed!", app.Name);
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Polls up to 10 times, 5 seconds apart, for an app whose lowercased name equals
        /// AGENT_APP_NAME. On a match it stores that app's slot index in DeviceInfo, where
        /// ExecuteApplication reads it. The delays add up to about 50 seconds plus request time.
        /// </summary>
        public override async Task<bool> ReadyInstallationStatus(Device device)
        {
            for (int retry = 0; retry < 10; retry++)
            {
                // A failed listing gives the empty default list, which only leads to the next
                // poll.
                var apps = await ExecuteRequest(device, async (info) =>
                {
                    return await RequestApplicationList(ROOT_USER, info.Password, device.IPAddress);
                }, new List<DeviceApp>(), null);
                foreach (var app in apps)
                {
                    if (app.Name.ToLower() == AGENT_APP_NAME)
                    {
                        device.DeviceInfo.EvvoniaAgentIndex = app.Index;
                        return true;
                    }
                }
                await Task.Delay(5000);
            }
            return false;
        }

        /// <summary>
        /// Writes 0 to the save2sd parameter in one setparam request. InstallEvvoniaApplication
        /// runs it before uploading the package.
        /// </summary>
        private async Task<bool> SetVadpModuleSave2SDOff(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendParameter(Device.DeviceSetting.VIVOTEK_PARAMETER_VADP_MODULE_SAVE2SD, "0")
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
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// Runs the installation steps in order. At the first failure it logs and returns false, so
        /// the later steps do not run.
        /// </summary>
        public override async Task<bool> InstallEvvoniaApplication(Device device, string filePath)
        {
            // If the root password is still unchanged, it is set to DEFAULT_ROOT_PASSWORD first,
            // so the following requests find a known password.
            if (!device.DeviceInfo.PasswordChanged)
            {
                if (!await ChangePassword(device, DEFAULT_ROOT_PASSWORD))
                {
                    LOGGER.Error("{0} : Failed to change password.", device.Serial);
                    return false;
                }
            }

            if (!await ConfigureStream3ForPelteza(device))
            {
                LOGGER.Error("{0} : Failed to stream3 settings.", device.Serial);
                return false;
            }

            if (!await SetVadpModuleSave2SDOff(device))
            {
                LOGGER.Error("{0} : Failed to vadp_module_save2sd off.", device.Serial);
                return false;
            }

            // The PIR event script is uploaded only when the camera has no custom event task name
            // yet.
            if (await IsNeedUploadPirEventScript(device))
            {
                if (!await UploadEventScriptFile(device, PirEventXml))
                {
                    LOGGER.Error("{0} : Failed to upload pir evnet xml.", device.Serial);
                    return false;
                }
            }

            // A known agent index means an earlier installation exists. That agent is stopped
            // before the new package is uploaded.
            if (!string.IsNullOrEmpty(device.DeviceInfo.EvvoniaAgentIndex))
            {
                if (!await ExecuteApplication(device, false))
                {
                    LOGGER.Error("{0} : Failed to stop application", device.Serial);
                    return false;
                }
                LOGGER.Info("{0} : Successful to stop application.", device.Serial);
            }

            // The raw-body upload runs only when the multipart upload returned false after all its
            // credentials and retries.
            if (!await UploadApplication(device, filePath)
                && !await UploadApplicationRawBody(device, filePath))
            {
                LOGGER.Error("{0} : Failed to upload application", device.Serial);
                return false;
            }
            LOGGER.Info("{0} : Successful to upload application.", device.Serial);

            // A finished upload does not mean the slot is listed yet. Waiting here also records
            // the agent index that ExecuteApplication needs below.
            if (!await ReadyInstallationStatus(device))
            {
                LOGGER.Error("{0} : Failed to ready installation", device.Serial);
                return false;
            }
            LOGGER.Info("{0} : Successful to ready installation", device.Serial);

            // The agent is started only when it is not running yet. The step fails only when it is
            // not running and the start request fails.
            if (!await IsEvvoniaApplicationRunning(device, AGENT_APP_NAME)
                && !await ExecuteApplication(device, true))
            {
                LOGGER.Error("{0} : Failed to start application", device.Serial);
                return false;
            }
            LOGGER.Info("{0} : Successful to start safieagent.", device.Serial);

            return true;
        }

        /// <summary>
        /// Switches to DHCP and asks for a network restart in the same setparam request. On 2xx the
        /// local DeviceInfo is updated through SetDHCPSetting, without reading the camera again.
        /// </summary>
        public override async Task<bool> SetDHCPEnable(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendParameter(Device.DeviceSetting.VIVOTEK_PARAMETER_BOOT_PROTO, Device.DeviceSetting.VIVOTEK_BOOTPROTO_DHCP)
                    .AppendParameter(Device.DeviceSetting.VIVOTEK_PARAMETER_NETWORK_RESTART, "1")
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    device.DeviceInfo.SetDHCPSetting();
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error SetDHCPEnable: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Sets static addressing and a network restart in one setparam request. On success the
        /// camera's new values are mirrored into the local Device.
        /// </summary>
        public override async Task<bool> SetIPAddress(Device device,
                                                      System.Net.IPAddress ip,
                                                      System.Net.IPAddress subnetMask,
                                                      System.Net.IPAddress defaultGateway,
                                                      System.Net.IPAddress primaryDNS,
                                                      System.Net.IPAddress secondaryDNS)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var parameters = new Dictionary<string, string>
                {
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_BOOT_PROTO, Device.DeviceSetting.VIVOTEK_BOOTPROTO_FIXED_IP},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_IP_ADDRESS, ip.ToString()},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_SUBNET_MASK, subnetMask.ToString()},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_DEFAULT_GW, defaultGateway.ToString()},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_NETWORK_RESTART, "1"}
                };

                // DNS servers are sent only when given. A null primary or secondary DNS leaves
                // that parameter out of the request.
                if (primaryDNS != null)
                {
                    parameters.Add(Device.DeviceSetting.VIVOTEK_PARAMETER_PRIMARY_DNS, primaryDNS.ToString());
                }
                if (secondaryDNS != null)
                {
                    parameters.Add(Device.DeviceSetting.VIVOTEK_PARAMETER_SECONDARY_DNS, secondaryDNS.ToString());
                }

                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendAllParameter(parameters)
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    // Every value sent, including the restart flag, is copied into DeviceInfo, so
                    // local settings match without another read.
                    foreach (var kvp in parameters)
                    {
                        device.DeviceInfo.SetValue(kvp.Key, kvp.Value);
                    }
                    // Later requests for this Device go to the new address.
                    device.IPAddress = ip.ToString();
                    LOGGER.Info("IP Setting Done. model:{0}, serial:{1}, ip:{2}, subnet:{3}, gateway:{4}, primary_dns:{5}, secondary_dns:{6}",
                        device.ModelName, device.Serial, ip, subnetMask, defaultGateway, primaryDNS, secondaryDNS);
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error SetIPAddress: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Sends no request and reports success, so callers can go on with this camera.
        /// </summary>
        public override async Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration)
        {
            await Task.Run(() => {});
            return true;
        }

        public override async Task<List<WifiInfo>> FindAvailableWifis(Device device)
        {
            // Scans wireless networks through getnets.cgi with schemaversion 1 and returns each
            // network's SSID and received signal in dBm. When every credential fails, the null
            // default becomes a SASAppException, so callers never get null.
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/axis-cgi/wlanscan2/getnets.cgi")
                    .AppendParameter("schemaversion", "1")
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    LOGGER.Info(responseMessage.ToString());
                    XmlSerializer serializer = new XmlSerializer(typeof(WlanScan2Response));
                    // The response body is deserialized from XML into WlanScan2Response, and the
                    // networks are read from its success branch.
                    var response = serializer.Deserialize(await responseMessage.Content.ReadAsStreamAsync()) as WlanScan2Response;
                    var infos = new List<WifiInfo>();
                    foreach (var wlan in response.Success.ScanSuccess.Nets)
                    {
                        infos.Add(new WifiInfo
                        {
                            SSID = wlan.SSID.ASCII,
                            Signal = wlan.SignalRX.DBm
                        });
                    }
                    return infos;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error FindAvailableWifis: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, null) ?? throw new SASAppException();
        }

        /// <summary>
        /// Sends no request and returns false.
        /// </summary>
        public override async Task<bool> SetWifiSetting(Device device, string ssid, string password)
        {
            await Task.Run(() => {});
            return false;
        }

        /// <summary>
        /// Writes all given name/value pairs in one setparam request. Returns true on 2xx, false
        /// when no credential works.
        /// </summary>
        public override async Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendAllParameter(parameterList)
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error SetDeviceSetting: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Sends the server-issued device token to the agent's settoken.cgi as a bare query item.
        /// SECURE_PASS_REQUIRED_MODEL ids use the /api/admin path instead.
        /// </summary>
        public override async Task<bool> SetDeviceToken(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var path = "Evvonia-Client/cgi-bin/settoken.cgi";
                if (SECURE_PASS_REQUIRED_MODEL.Contains(device.Model.ID)) {
                    path = "/Evvonia-Client/api/admin/settoken.cgi";
                }

                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(path)
                    .AppendParameterSingle(device.ServerInfo.DeviceToken, "&")
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error SetDeviceToken: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Sets the root account's password to password and marks DeviceInfo.PasswordChanged, so
        /// InitializeDevice and InstallEvvoniaApplication skip this step next time.
        /// </summary>
        public override async Task<bool> ChangePassword(Device device, string password)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                // Cut as ExecuteRequest cuts the password that later logins present.
                password = password.Length > 16 ? !SECURE_PASS_REQUIRED_MODEL.Contains(device.Model.ID) ? password.Substring(0, 16) : "a0" + password.Substring(0, 14) : password;
                // The shortened value is assigned back to the captured variable, so a retry does
                // not shorten it again. "a0" plus 14 characters is 16 long and passes unchanged on
                // a second pass. Index 0 with method edit changes the existing root account.
                var parameters = new Dictionary<string, string>
                {
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_PASSWORD_INDEX, "0"},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_PASSWORD, password},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_PASSWORD_CONFIRM, password},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_PASSWORD_USERNAME, ROOT_USER},
                    {Device.DeviceSetting.VIVOTEK_PARAMETER_ACCOUNT_CGI_METHOD, "edit"}
                };

                // The request logs in with the current credential. The new password travels only
                // as query parameters.
                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(EDIT_ACCOUNT_CGI)
                    .AppendAllParameter(parameters)
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    device.DeviceInfo.PasswordChanged = true;
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error ChangePassword: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Asks setparam to restore all defaults and restart the system in one request. Returns
        /// true once the camera accepts it, without waiting for the reboot.
        /// </summary>
        public override async Task<bool> ResetFactoryDefault(Device device, bool hard)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendParameter(Device.DeviceSetting.VIVOTEK_PARAMETER_RESTORE_DEFAULT_ALL, "")
                    .AppendParameter(Device.DeviceSetting.VIVOTEK_PARAMETER_SYSTEM_RESTORE, "1")
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error ResetFactoryDefault: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Polls up to 60 times, 10 seconds apart, about ten minutes in all, until CLIENT_APP_NAME
        /// is running. The delay comes before each check, so the first check runs ten seconds after
        /// the call.
        /// </summary>
        public override async Task<bool> WaitAfterInstall(Device device)
        {
            for (int i=0; i!=60; ++i)
            {
                await Task.Delay(10000);
                // Any exception, for example while the camera restarts, counts as not ready, and
                // polling goes on.
                try
                {
                    if (await IsEvvoniaApplicationRunning(device, CLIENT_APP_NAME))
                    {
                        // The settings are re-read after the client starts. Only a setting with
                        // Permission true replaces DeviceInfo. A forbidden result is dropped, and
                        // the method still returns true.
                        var deviceSetting = await GetDeviceSetting(device);
                        if (deviceSetting.Permission == true)
                        {
                            device.DeviceInfo = deviceSetting;
                        }
                        return true;
                    }
                }
                catch (System.Exception) {}
            }

            return false;
        }

        public override Task<string> GetLicenseString(Device device)
        {
            // No license text for this vendor.
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// The stream 3 settings apply only to PELTEZA firmware. Other firmware succeeds without
        /// any request.
        /// </summary>
        private async Task<bool> ConfigureStream3ForPelteza(Device device)
        {
            // Any firmware other than PELTEZA returns true without sending a request.
            if ((device.DeviceInfo as VivotekDeviceSetting).FirmCustomizedId != VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.PELTEZA)
            {
                return true;
            }
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                var responseMessage = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path(SET_PARAM_CGI)
                    .AppendAllParameter(STREAM3_SETTING_FOR_PELTEZA)
                    .Build("&")), ROOT_USER, info.Password);
                if (responseMessage.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else
                {
                    LOGGER.Error("Error ConfigureStream3ForPelteza: msg={0}", responseMessage.ToString());
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Upgrades are skipped for PELTEZA firmware. When the service recommends no firmware URL,
        /// the result is OK without any upload.
        /// </summary>
        public async Task<InitializeDeviceResult> UpgradeSystemFirmwareAsync(Device device, InitializeDeviceProgressDelegate callback)
        {
            // A null callback is replaced with a no-op, so progress can be reported without null
            // checks.
            if (callback == null)
            {
                callback = (dev, prog) => { };
            }

            if ((device.DeviceInfo as VivotekDeviceSetting).FirmCustomizedId == VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.PELTEZA)
            {
                callback(device, InitializeDeviceProgress.UpgradeSystemNotNeeded);
                return InitializeDeviceResult.OK;
            }
            // A null or empty recommended URL means no upgrade is needed. OK is returned without
            // reporting progress.
            var systemFirmUrl = await ResponseService.GetRecommendedFirmwareURL(device);
            if (string.IsNullOrEmpty(systemFirmUrl))
            {
                return InitializeDeviceResult.OK;
            }

            var newVersion = await ResponseService.GetRecommendedFirmwareVersion(device);
            // Example: ProductNumber "AB1234" and version "1.2.3" give the file name
            // "AB1234_1_2_3" in a fixed subfolder of the temp directory.
            var filePath = Path.Combine(Path.GetTempPath(), "qualatix", "system_firm", $"{device.DeviceInfo.ProductNumber}_{newVersion.Replace(".", "_")}");

            Progress = InitializeDeviceProgress.DownloadingSystemFw;
            callback(device, Progress);
            if (!await DownloadService.Download(filePath, systemFirmUrl))
            {
                return InitializeDeviceResult.DownloadFWFailed;
            }

            Progress = InitializeDeviceProgress.UpgradingSystemFirmware;
            callback(device, Progress);
            callback(device, InitializeDeviceProgress.UpgradingSystemFirmware);
            // A rejected upload reports UpgradeSystemFirmwareFailed through the callback and ends
            // with the same result.
            if (!await UploadSystemFirmware(device, filePath))
            {
                callback(device, InitializeDeviceProgress.UpgradeSystemFirmwareFailed);
                return InitializeDeviceResult.UpgradeSystemFirmwareFailed;
            }

            // Fixed 60-second wait after the camera accepts the image, before the version is
            // polled.
            await Task.Delay(60000);

            // Up to 60 polls, 10 seconds apart, for a firmware version. Errors while the camera
            // reboots are ignored, and the first reported version ends the loop.
            for (int i = 0; i != 60; ++i)
            {
                await Task.Delay(10000);
                try
                {
                    var deviceSetting = await GetDeviceSetting(device);
                    if (deviceSetting != null && deviceSetting.FirmwareVersion != null)
                    {
                        device.DeviceInfo.FirmwareVersion = deviceSetting.FirmwareVersion;
                        break;
                    }
                }
                catch (System.Exception) { }
            }

            // The upgrade counts only when the reported version text equals the recommended
            // version exactly. For example, "1.2.3" against "1.2.4" fails, and so does no version
            // read within the polling window.
            if (device.DeviceInfo.FirmwareVersion == null || device.DeviceInfo.FirmwareVersion.ToString() != newVersion)
            {
                return InitializeDeviceResult.UpgradeSystemFirmwareFailed;
            }

            // A further two-minute wait follows before OK is returned.
            await Task.Delay(120000);
            return InitializeDeviceResult.OK;
        }

        /// <summary>
        /// True only for an OK result, so a failed download and a failed upgrade both become false.
        /// The callback is passed through unchanged.
        /// </summary>
        public override async Task<bool> UpgradeSystemFirmware(Device device, InitializeDeviceProgressDelegate callback = null)
        {
            return await UpgradeSystemFirmwareAsync(device, callback) == InitializeDeviceResult.OK;
        }

        /// <summary>
        /// Uploads the firmware image with Basic authentication, then with Digest when the camera
        /// answers 401. Succeeds only when the body contains "Reboot system now !!". A 2xx without
        /// that text throws and is retried.
        /// </summary>
        private async Task<bool> UploadSystemFirmware(Device device, string filePath)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                try
                {
                    // using var disposes the form content when the lambda ends. Each retry builds
                    // new content through CreateSystemFirmwareContent.
                    using var content = CreateSystemFirmwareContent(filePath);
                    var responseMessage = await HttpRequests.PostAsyncForVivoSystemUpgradeBasic(new Uri(new CameraUrlBuilder(device.IPAddress).Path(UPGRADE_SYSTEM_FIRMWARE_CGI).Build("&")), content, ROOT_USER, info.Password);
                    if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        responseMessage = await HttpRequests.PostAsyncForVivoSystemUpgradeDigest(new Uri(new CameraUrlBuilder(device.IPAddress).Path(UPGRADE_SYSTEM_FIRMWARE_CGI).Build("&")), filePath, ROOT_USER, info.Password);
                    }

                    if (responseMessage.IsSuccessStatusCode)
                    {
                        if ((await responseMessage.Content.ReadAsStringAsync()).Contains("Reboot system now !!"))
                        {
                            return true;
                        }
                        throw ErrorDeviceAccessException.Instance;
                    }
                    else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 from the Digest attempt too moves on to the next credential.
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error UploadSystemFirmware: msg={0}", responseMessage.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
                catch (HttpRequestException)
                {
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Builds a form with a single file part named fimage. No content type is set on the part.
        /// The file name is the text after the last '/'.
        /// </summary>
        private static MultipartFormDataContent CreateSystemFirmwareContent(string filePath)
        {
            MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent("----WebKitFormBoundary0JLjTkSxC8hAnISi");

            var streamContent = new StreamContent(File.OpenRead(filePath));
            streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"fimage\"",
                FileName = "\"" + filePath.Split('/').Last() + "\""
            };

            multipartFormDataContent.Add(streamContent);
            return multipartFormDataContent;
        }

        /// <summary>
        /// Runs the full setup of a camera and returns the first failing step as a result code.
        /// Shipping runs stop after the agent is installed. Other runs also write the token and
        /// switch the root password to it.
        /// </summary>
        public override async Task<InitializeDeviceResult> InitializeDevice(Device device,
                                                                            bool isShipping = false, bool isRegisteringSerial = true,
                                                                            InitializeDeviceProgressDelegate callback = null)
        {
            if (callback == null)
            {
                callback = (dev, prog) => { };
            }

            // Only devices whose status is OK proceed. Any other status is reported as
            // Unauthorized before any request is sent.
            if (device.DeviceStatus != Device.DeviceStatusCode.OK)
            {
                return InitializeDeviceResult.Unauthorized;
            }

            if (device.Model == Model.UNKNOWN)
            {
                return InitializeDeviceResult.UnknownModelID;
            }

            // The root account is secured before anything else. This uses the same step as
            // InstallEvvoniaApplication, which then skips it because PasswordChanged is set.
            if (!device.DeviceInfo.PasswordChanged)
            {
                if (!await ChangePassword(device, DEFAULT_ROOT_PASSWORD))
                {
                    LOGGER.Error("{0} : Failed to change password.", device.Serial);
                    return InitializeDeviceResult.ChangingRootAccountFailed;
                }
            }

            // Progress is recorded here without notifying the callback. It only serves the error
            // log in the catch below.
            Progress = InitializeDeviceProgress.SettingRootAccount;

            try
            {
                if (isShipping)
                {
                    if (AppConfig.Instance.KittingType == E_KittingType.LocalHybrid)
                    {
                        // In LocalHybrid kitting the SD card is formatted first. Any non-OK
                        // result, for example a missing card, ends initialization with that
                        // result.
                        var result = await FormatSDCard(device, callback);
                        if (result != InitializeDeviceResult.OK)
                        {
                            return result;
                        }
                    }

                    if (!device.ServerInfo.SerialRegisterd
                        && isRegisteringSerial == true)
                    {
                        Progress = InitializeDeviceProgress.RegisteringSerial;
                        callback(device, Progress);
                        // The serial is registered only when it is not registered yet and the
                        // caller asked for registration. ServerInfo is then replaced with the
                        // server's record for this model and serial.
                        if (!await EvvoniaService.RegistSerials(device.Model.ID, new List<string>() { device.Serial }))
                        {
                            return InitializeDeviceResult.RegisterSerialFailed;
                        }
                        device.ServerInfo = await EvvoniaService.GetDeviceInformation(device.Model.ID, device.Serial);
                        LOGGER.Info("{0} : Successful to registering serial", device.Serial);
                    }
                }
                else
                {
                    // Non-shipping runs require an activated server record. Otherwise they stop
                    // before any camera setting changes.
                    if (!device.ServerInfo.IsActivated)
                    {
                        return InitializeDeviceResult.NotRegisterd;
                    }
                }

                Progress = InitializeDeviceProgress.ChangingSetting;
                callback(device, Progress);

                // Default settings from DeviceInfo.GetDefaultSetting are applied in one request.
                if (!await SetDeviceSetting(device, device.DeviceInfo.GetDefaultSetting()))
                {
                    return InitializeDeviceResult.ChangeSettingFailed;
                }

                if (device.Model.ID == "vvtk-IT9389-H")
                {
                    // For this model, videoin_c0_mode must read "1". If it is missing or differs,
                    // it is written, followed by a 10-second wait.
                    var dict = await GetParams(device, new List<string> {"videoin_c0_mode"});
                    if (!dict.TryGetValue("videoin_c0_mode", out var value) || value != "1")
                    {
                        var parameters = new Dictionary<string, string> { {"videoin_c0_mode", "1"} };
                        if (!await SetDeviceSetting(device, parameters))
                        {
                            return InitializeDeviceResult.ChangeSettingFailed;
                        }
                        await Task.Delay(10000);
                    }
                }

                #region 3. Install application of device.
                string filePath = null;
                // Cloud kitting gets the package path from GetFwPath, and other kitting types from
                // GetFwPathLH. A null path ends with DownloadFWFailed.
                if (AppConfig.Instance.KittingType == JalveRen.Constants.E_KittingType.Cloud)
                {
                    Progress = InitializeDeviceProgress.DownloadingLatestFW;
                    callback(device, Progress);
                    filePath = await FwManager.GetInstance().GetFwPath(device);
                    if (filePath == null)
                    {
                        return InitializeDeviceResult.DownloadFWFailed;
                    }
                }
                else
                {
                    Progress = InitializeDeviceProgress.DownloadingLatestFW;
                    callback(device, Progress);
                    filePath = await FwManager.GetInstance().GetFwPathLH(device);
                    if (filePath == null)
                    {
                        return InitializeDeviceResult.DownloadFWFailed;
                    }
                }
                if (device.Model.ID == "vvtk-FE9391-EHV-v2")
                {
                    // This model gets an extra 60-second wait before installation.
                    await Task.Delay(60000);
                }
                Progress = InitializeDeviceProgress.InstallingFW;
                callback(device, Progress);
                if (!await InstallEvvoniaApplication(device, filePath))
                {
                    return InitializeDeviceResult.InstallFWFailed;
                }
                Progress = InitializeDeviceProgress.StartingFW;
                callback(device, Progress);
                // WaitAfterInstall also refreshes DeviceInfo once the client application is
                // running.
                if (!await WaitAfterInstall(device))
                {
                    return InitializeDeviceResult.StartFWFailed;
                }
                LOGGER.Info("{0} : Successful to ready installation", device.Serial);
                #endregion

                if (isShipping)
                {
                    // Shipping runs stop here. No token is written, and the root password stays as
                    // set at the start.
                    return InitializeDeviceResult.OK;
                }

                #region 4. Set token and Change password.
                Progress = InitializeDeviceProgress.WritingToken;
                callback(device, Progress);
                // The token is written while the current password still works. After
                // ChangePassword the token is the root password, and GetAccessInfos tries it
                // first.
                if (!await SetDeviceToken(device))
                {
                    return InitializeDeviceResult.WriteTokenFailed;
                }

                Progress = InitializeDeviceProgress.ChangingLoginInfo;
                callback(device, Progress);
                if (!await ChangePassword(device, device.ServerInfo.DeviceToken))
                {
                    return InitializeDeviceResult.ChangeLoginInfoFailed;
                }
                LOGGER.Info("{0} : Successful to set token and change Password", device.Serial);
                #endregion
            }
            catch (System.Exception)
            {
                // Any exception from the steps above is logged with the last Progress value and
                // turned into CatchUnkownException.
                LOGGER.Error(string.Format("failed to InitializeDevice. serial={0}, progress={1}", device.Serial, Progress.ToString()));
                return InitializeDeviceResult.CatchUnkownException;
            }

            return InitializeDeviceResult.OK;
        }

        #region SD card helper
        /// <summary>
        /// Formats the SD card as ext4 and then verifies it: the card must be attached, must report
        /// ext4 afterwards, and must have less than 5% of its space used. For example, 3.2% used
        /// passes and 5.0% fails.
        /// </summary>
        public async override Task<InitializeDeviceResult> FormatSDCard(Device device, InitializeDeviceProgressDelegate callback = null)
        {
            // Progress reporter.
            if (callback == null)
            {
                callback = (dev, prog) => {};
            }
            callback(device, InitializeDeviceProgress.FormattingSD);

            // A missing card ends the run with SDCardDetached before any format request is sent.
            if (!await isSDCardAttached(device))
            {
                return InitializeDeviceResult.SDCardDetached;
            }

            // Failure on every credential ends with FailedToFormatSDCard.
            if (!await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/formatSD.cgi")
                    .AppendParameter("fstype", "ext4")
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
                        LOGGER.Error("Error FormatSDCard: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false))
            {
                return InitializeDeviceResult.FailedToFormatSDCard;
            }

            if (await isSDCardFormatExt4(device))
            {
                var sdUsedPercent = await getSDCardUsedPercent(device);
                if (sdUsedPercent < 5)
                {
                    return InitializeDeviceResult.OK;
                }
            }
            return InitializeDeviceResult.FailedToFormatSDCard;
        }

        /// <summary>
        /// Reads lsctrl.cgi's status response, split on "\n". A disk_i0_cond of "ready" or "error"
        /// both count as an attached card. Any other value or a missing key gives false.
        /// </summary>
        protected async Task<bool> isSDCardAttached(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/lsctrl.cgi")
                        .AppendParameter("cmd", "queryStatus")
                        .AppendParameter("retType", "javascript")
                        .Build("&")),
                        ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        var resString = await res.Content.ReadAsStringAsync();
                        var dict = ParseParamString(resString, "\n");
                        if (dict.TryGetValue("disk_i0_cond", out var value)
                            && (value == "ready" || value == "error"))
                        {
                            return true;
                        }
                        return false;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error isSDCardAttached: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }

        /// <summary>
        /// True when the getSDfilesystem.cgi body contains "ext4" anywhere. False when it does not
        /// or when no credential works.
        /// </summary>
        protected async Task<bool> isSDCardFormatExt4(Device device)
        {
            return await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/getSDfilesystem.cgi")
                        .Build("&")),
                        ROOT_USER, info.Password))
                {

                    if (res.IsSuccessStatusCode)
                    {
                        var filesystem = await res.Content.ReadAsStringAsync();
                        if (filesystem.Contains("ext4"))
                        {
                            return true;
                        }
                        return false;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error isSDCardAttached: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
        }


        /// <summary>
        /// Works out the card's used space as a percentage from disk_i0_totalsize and
        /// disk_i0_freespace in the lsctrl.cgi status response.
        /// </summary>
        protected async Task<double> getSDCardUsedPercent(Device device)
        {
            // Starts at 100, so any failure, missing key or unparsable size makes FormatSDCard's
            // below-5% check fail.
            double percent = 100.0;
            await ExecuteRequest(device, async (AccessInfo info) =>
            {
                using (var res = await HttpRequests.GetAsync2(new Uri(new CameraUrlBuilder(device.IPAddress).Path("/cgi-bin/admin/lsctrl.cgi")
                        .AppendParameter("cmd", "queryStatus")
                        .AppendParameter("retType", "javascript")
                        .Build("&")),
                        ROOT_USER, info.Password))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        var resString = await res.Content.ReadAsStringAsync();
                        var dict = ParseParamString(resString, "\n");

                        if (dict.TryGetValue("disk_i0_totalsize", out var total_size_str)
                            && dict.TryGetValue("disk_i0_freespace", out var free_space_str))
                        {
                            // Both sizes must parse as int. Example: total 1000 and free 980 give
                            // (1000 - 980) * 100.0 / 1000 = 2.0. A zero total, or more free space
                            // than total, leaves 100.
                            if (int.TryParse(total_size_str, out var total_size) && total_size > 0)
                            {
                                if (int.TryParse(free_space_str, out var free_space) && total_size >= free_space)
                                {
                                    percent = (total_size - free_space) * 100.0 / total_size;
                                }
                            }

                            // Returns true once both keys exist, even when parsing failed.
                            // ExecuteRequest's result is not used here; only percent is.
                            return true;
                        }

                        return false;
                    }
                    else if (res.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    else
                    {
                        LOGGER.Error("Error isSDCardAttached: msg={0}", res.ToString());
                        throw ErrorDeviceAccessException.Instance;
                    }
                }
            }, false);
            return percent;
        }
        #endregion
    }
}
