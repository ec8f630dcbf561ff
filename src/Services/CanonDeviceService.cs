/*
 * Implements the device-service operations for one camera family over the cameras' HTTP admin
 * interface: discovery, reading settings, changing addresses and passwords, writing the server
 * token, and installing firmware. Almost every authenticated operation wraps one HTTP exchange in
 * a lambda passed to ExecuteRequest. ExecuteRequest tries the candidate passwords from
 * GetAccessInfos in order: UnauthorizedDeviceAccessException moves on to the next password, and
 * ErrorDeviceAccessException causes a delayed retry. Before most writes, IsInitUserNeeded probes
 * the device without credentials, and InitUser creates the admin login when that probe succeeds.
 * InitializeDevice chains user creation, serial registration or activation check, firmware
 * download and install, and then PostProcessForInitializeDevice, which enables the za03 flag and
 * writes the token-based password and the token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using NLog;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils;

namespace JalveRen.Services
{
    class CanonDeviceService : DeviceServiceBase
    {
        #region Const
        /// <summary>
        /// Takes the host. A comma-separated list of parameter names is appended after "el=", and
        /// the reply is key=value lines read by ParseParamString.
        /// </summary>
        private static readonly string GET_PARAM_URL = "http://{0}/admin/-set-?el=";
        /// <summary>
        /// Takes the host. Each setting is appended as "&amp;key=value", as SetDeviceSetting,
        /// SetDHCPEnable, SetDeviceToken, ChangePassword and InitUser do.
        /// </summary>
        private static readonly string SET_PARAM_URL = "http://{0}/admin/-set-?pt=4&em=2";
        /// <summary>
        /// GetLicenseString uses this location for models outside NEW_MODEL_IDS and
        /// NEW_LICENSE_TXT_URL for models inside it.
        /// </summary>
        private static readonly string LICENSE_TXT_URL = "http://{0}/admin/license.txt";
        private static readonly string NEW_LICENSE_TXT_URL = "http://{0}/admin/html/setting/licenseWindow.html";
        /// <summary>
        /// Writes za03=1 and reads the same key back. EnableEvvoniaFunction counts the call as
        /// successful only when the reply carries za03=1.
        /// </summary>
        private static readonly string ENABLE_EVVONIA_FUNCTION_URL = "http://{0}/admin/config?el=za03&za03=1&pt=4";

        /// <summary>
        /// Matched against Model.ID and DeviceSetting.ProductNumber to choose the newer
        /// mode-change, upload, reboot, license and firmware-check paths.
        /// </summary>
        private static readonly HashSet<string> NEW_MODEL_IDS
            = new HashSet<string> { "canon-VB-S820D", "canon-VB-S920F", "canon-VB-S32D", "canon-VB-S32VE", "canon-VB-M46", "canon-VB-H47" };

        private static readonly Dictionary<string, string> newModelPasswordPrefix
            = new Dictionary<string, string> { { "Canon VB-S820D", "!" }, { "Canon VB-S920F", "!" }, { "Canon VB-S32D", "!" }, { "Canon VB-S32VE", "!" }, { "Canon VB-M46", "!" }, { "Canon VB-H47", "!" } };

        /// <summary>
        /// Matched against Device.ModelName, which discovery builds with the vendor prefix.
        /// Membership decides both the '!' password prefix in modifyPasswordString and the
        /// 32-character password limit in ExecuteRequest.
        /// </summary>
        private static readonly HashSet<string> newModelNames
            = new HashSet<string> { "Canon VB-S820D", "Canon VB-S920F", "Canon VB-S32D", "Canon VB-S32VE", "Canon VB-M46", "Canon VB-H47" };
        #endregion

        #region Public method

        /// <summary>
        /// Turns a reply of newline-separated key=value lines into a dictionary. Every "Val" is
        /// removed from the key and every '+' in the value becomes a space, so "abVal=x+y" yields
        /// key "ab" with value "x y". Lines with no '=' or with more than one '=' are skipped. A
        /// key seen twice makes Dictionary.Add throw ArgumentException. Empty input gives an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<String, String> ParseParamString(String paramString)
        {
            var parsedParams = new Dictionary<String, String>();
            var lines = paramString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var keyAndVal = line.Split(new[] { '=' });
                if (keyAndVal.Length == 2)
                {
                    var key = keyAndVal[0].Replace("Val", String.Empty);
                    var val = keyAndVal[1].Replace("+", " ");
                    parsedParams.Add(key, val);
                }
            }
            return parsedParams;
        }

        public CanonDeviceService() :
            base(DeviceVendor.CANON, "admin", "Password", "safieclient", "safieagent", 2)
        {
        }

        /// <summary>
        /// Builds a Device from a discovery record and returns null when no usable address exists.
        /// A record without a serial is resolved by querying the device for model and serial. If
        /// neither password yields both values, the result is also null.
        /// </summary>
        public override async Task<Device> CreateDeviceFromIDiscoveredDevice(IDiscoveredDevice discovered)
        {
            String ip;
            // The reported address is used unless it is empty or flagged with InvalidIPAddress
            // "yes". The link-local address is the fallback.
            if (!String.IsNullOrEmpty(discovered.IPAddress) && discovered.InvalidIPAddress != "yes")
            {
                ip = discovered.IPAddress;
            }
            else if (!String.IsNullOrEmpty(discovered.LinklocalAddress))
            {
                ip = discovered.LinklocalAddress;
            }
            else
            {
                LOGGER.Info("DiscoveredDeviceIPAddressSetting : No valid address: {0}", discovered.SerialNumber);
                return null;
            }

            Device device = null;
            // A record that already carries a serial needs no request, and the model name comes
            // from the record.
            if (!String.IsNullOrEmpty(discovered.SerialNumber))
            {
                device = new Device
                {
                    Serial = discovered.SerialNumber,
                    IPAddress = ip,
                    ModelName = discovered.GetModelName()
                };
            }
            else
            {
                // The request goes to the ip chosen above, so it reaches the link-local address
                // when that is the one in use.
                var getModelAndSerialUrl = new Uri(String.Format(GET_PARAM_URL, ip) +
                                    String.Format("{0},{1}",
                                        CanonDeviceSetting.MODEL_NAME,
                                        CanonDeviceSetting.SERIAL_NUMBER));
                // The default root password is tried first. Any non-success reply repeats the same
                // query once with the '!'-prefixed literal below, the form modifyPasswordString
                // produces for new models.
                var response = await HttpRequests.GetAsync2(getModelAndSerialUrl, ROOT_USER, DEFAULT_ROOT_PASSWORD);
                if (response.IsSuccessStatusCode)
                {
                    var parsedResponse = ParseParamString(await response.Content.ReadAsStringAsync());
                    string model;
                    string serial;
                    // Both keys must be present, otherwise device stays null. The model gets the
                    // vendor prefix so that later lookups in newModelNames can match it.
                    if (parsedResponse.TryGetValue(CanonDeviceSetting.MODEL_NAME, out model) && parsedResponse.TryGetValue(CanonDeviceSetting.SERIAL_NUMBER, out serial))
                    {
                        device = new Device
                        {
                            Serial = serial,
                            IPAddress = ip,
                            ModelName = "Canon " + model
                        };
                    }
                }
                else
                {
                    // This is the only second attempt; a failure here also leaves the result null.
                    response = await HttpRequests.GetAsync2(getModelAndSerialUrl, ROOT_USER, "!Password");
                    if (response.IsSuccessStatusCode)
                    {
                        var parsedResponse = ParseParamString(await response.Content.ReadAsStringAsync());
                        string model;
                        string initialSerial;
                        if (parsedResponse.TryGetValue(CanonDeviceSetting.MODEL_NAME, out model) && parsedResponse.TryGetValue(CanonDeviceSetting.SERIAL_NUMBER, out initialSerial))
                        {
                            device = new Device
                            {
                                Serial = initialSerial,
                                IPAddress = ip,
                                ModelName = "Canon " + model
                            };
                        }
                    }
                }
            }

            // Dest is copied only when a device was built, so a null result is returned unchanged.
            if (device != null) device.Dest = discovered.Destination;
            // The log line is chosen by the InvalidIPAddress flag alone, not by which address was
            // actually used.
            if (discovered.InvalidIPAddress != "yes")
            {
                LOGGER.Info("DiscoveredDeviceIPAddressSetting : Discovered! -> {0} {1} {2} {3} {4} {5} {6} {7}", discovered.SerialNumber, discovered.IPAddress, discovered.LinklocalAddress, discovered.InvalidIPAddress, discovered.DnsName, discovered.Brand, discovered.RawModelName, discovered.Name);
            }
            else
            {
                LOGGER.Info("Use LinklocalAddress: {0} {1}", discovered.SerialNumber, discovered.LinklocalAddress);
            }

            return device;
        }

        /// <summary>
        /// Clears discoveredDeviceMap, runs the vendor's discovery service with the argument 2000,
        /// then resolves each map entry into a Device. The map is keyed by IP address.
        /// DiscoveredDeviceCallback and ProgressCallback are attached before Discover, and the map
        /// is enumerated only after Discover completes.
        /// </summary>
        public override async Task<List<Device>> DiscoverDevices()
        {
            discoveredDeviceMap.Clear();
            var mdns = DiscoverServiceFactory.Factory(VENDOR);
            mdns.DiscoverUpdate += DiscoveredDeviceCallback;
            mdns.ProgressUpdate += ProgressCallback;
            // The loop below reads discoveredDeviceMap, so it must run after this await finishes.
            await mdns.Discover(2000);
            var devices = new List<Device>();

            foreach(var entry in discoveredDeviceMap)
            {
                // Each entry has its own try block. A request that throws is logged, and the
                // remaining entries are still resolved.
                try
                {
                    var ip = entry.Key;
                    var discoveredDevice = entry.Value;
                    Device device = null;
                    // An entry with a serial becomes a device from the record alone. Every
                    // successful branch ends with continue, so the error log below is reached only
                    // when no device was built.
                    if (!String.IsNullOrEmpty(discoveredDevice.SerialNumber))
                    {
                        device = new Device()
                        {
                            Serial = discoveredDevice.SerialNumber,
                            IPAddress = ip,
                            ModelName = discoveredDevice.GetModelName()
                        };

                        devices.Add(device);
                        continue;
                    }
                    else
                    {
                        var uriModelAndSerial = new Uri(String.Format(GET_PARAM_URL, ip) +
                                            String.Format("{0},{1}",
                                                CanonDeviceSetting.MODEL_NAME,
                                                CanonDeviceSetting.SERIAL_NUMBER));
                        var response = await HttpRequests.GetAsync2(uriModelAndSerial, ROOT_USER, DEFAULT_ROOT_PASSWORD);
                        // A success reply with no content falls into the second-password branch,
                        // as a failed reply does.
                        if (response.IsSuccessStatusCode && response.Content != null)
                        {
                            var parsedResponse = ParseParamString(await response.Content.ReadAsStringAsync());

                            string model;
                            string serial;
                            // A reply missing either key skips the entry without writing the error
                            // log.
                            if (!parsedResponse.TryGetValue(CanonDeviceSetting.MODEL_NAME, out model) || !parsedResponse.TryGetValue(CanonDeviceSetting.SERIAL_NUMBER, out serial))
                            {
                                continue;
                            }
                            device = new Device
                            {
                                Serial = serial,
                                IPAddress = ip,
                                ModelName = "Canon " +  model
                            };

                            devices.Add(device);
                            continue;
                        }
                        else
                        {
                            // Second attempt with the '!'-prefixed literal. When this reply also
                            // fails, control falls through to the error log.
                            response = await HttpRequests.GetAsync2(uriModelAndSerial, ROOT_USER, "!Password");
                            if (response.IsSuccessStatusCode)
                            {
                                var parsedResponse = ParseParamString(await response.Content.ReadAsStringAsync());

                                string model;
                                string initialSerial;
                                if (!parsedResponse.TryGetValue(CanonDeviceSetting.MODEL_NAME, out model) || !parsedResponse.TryGetValue(CanonDeviceSetting.SERIAL_NUMBER, out initialSerial))
                                {
                                    continue;
                                }
                                device = new Device
                                {
                                    Serial = initialSerial,
                                    IPAddress = ip,
                                    ModelName = "Canon " + model
                                };

                                devices.Add(device);
                                continue;
                            }
                        }
                    }
                    // Reached only when neither password produced a success reply.
                    LOGGER.Error(String.Format("DiscoverDevices : cannot get serial and model, ip = {0}", entry.Key));
                }
                catch (Exception ex)
                {
                    LOGGER.Error(ex, String.Format("DiscoverDevices : catch exception ip = {0} ", entry.Key));
                }
            }

            return devices;
        }

        /// <summary>
        /// Queries one address directly and falls back to a full DiscoverDevices run when that
        /// yields nothing. The optional model and serial come from the caller and are used only
        /// when the device rejects the default password.
        /// </summary>
        public override async Task<Device> DiscoverDeviceWithAddress(String ip,
                        string model = null, string serial = null)
        {
            // Brings the caller's model into the prefixed form used elsewhere, so that
            // modifyPasswordString can find it in newModelNames.
            if (!String.IsNullOrEmpty(model) && !model.StartsWith("Canon "))
            {
                model = "Canon " + model;
            }

            Device device = null;
            var uriModelAndSerial = new Uri(String.Format(GET_PARAM_URL, ip) +
                                String.Format("{0},{1}",
                                    CanonDeviceSetting.MODEL_NAME,
                                    CanonDeviceSetting.SERIAL_NUMBER));
            try
            {
                // The temporary Device carries only the model name. The default password therefore
                // gets the '!' prefix only when the caller named a new model.
                var response = await HttpRequests.GetAsync2(uriModelAndSerial, ROOT_USER, modifyPasswordString(new Device { ModelName = model }, DEFAULT_ROOT_PASSWORD));
                if (response.IsSuccessStatusCode && response.Content != null)
                {
                    var parsedResponse = ParseParamString(await response.Content.ReadAsStringAsync());

                    string tmpModel;
                    string tmpSerial;
                    if (parsedResponse.TryGetValue(CanonDeviceSetting.MODEL_NAME, out tmpModel) &&
                        parsedResponse.TryGetValue(CanonDeviceSetting.SERIAL_NUMBER, out tmpSerial))
                    {
                        device = new Device
                        {
                            Serial = tmpSerial,
                            IPAddress = ip,
                            ModelName = "Canon " + tmpModel,
                            Dest = "0.0.0.0"
                        };
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 reply shows the device is present but the default password is wrong. A
                    // device is still built when the caller supplied both model and serial;
                    // otherwise the discovery fallback runs.
                    if (!String.IsNullOrEmpty(model) && !String.IsNullOrEmpty(serial))
                    {
                        device = new Device
                        {
                            Serial = serial,
                            IPAddress = ip,
                            ModelName = model,
                            Dest = "0.0.0.0"
                        };
                    }
                }
            }
            catch (Exception)
            {
                // Any exception in the direct query, such as a network error, leads to the
                // discovery fallback below.
                device = null;
            }

            if (device == null)
            {
                // The fallback runs a complete discovery. When several results share the address,
                // the last one wins.
                var devices = await DiscoverDevices();
                foreach (var d in devices)
                {
                    if (d.IPAddress == ip)
                    {
                        device = d;
                    }
                }
            }
            return device;
        }

        /// <summary>
        /// Returns the candidate passwords for ExecuteRequest, in the order they are tried. The
        /// default password is always present. When the server has issued a device token, that
        /// token (prefixed for new models) is inserted first, because it is the value
        /// ChangePassword sets during initialisation.
        /// </summary>
        protected override List<AccessInfo> GetAccessInfos(Device device, string defaultPass)
        {
            var infos = new List<AccessInfo>
            {
                new AccessInfo
                {
                    Authorized = false,
                    Password = modifyPasswordString(device, defaultPass)
                }
            };
            if (device.ServerInfo != null && device.ServerInfo.DeviceToken != null)
            {
                infos.Insert(0, new AccessInfo
                {
                    Authorized = false,
                    Password = modifyPasswordString(device, device.ServerInfo.DeviceToken)
                });
            }
            return infos;
        }

        /// <summary>
        /// Runs func with each candidate AccessInfo until one call returns. An
        /// UnauthorizedDeviceAccessException moves on to the next candidate. An
        /// ErrorDeviceAccessException waits one second and retries the same candidate, up to
        /// MAX_RETRY times. Any other exception is logged and rethrown. When every candidate is
        /// used up, defaultValue is returned, so callers see false, null or a forbidden setting
        /// instead of an exception.
        /// </summary>
        protected async override Task<T> ExecuteRequest<T>(Device device, RequestToDevice<T> func, T defaultValue, AccessInfo accessInfo = null)
        {
            List<AccessInfo> infos = null;
            if (accessInfo == null)
            {
                // GetAccessInfos applies modifyPasswordString again. This does no harm because the
                // prefix is added only when it is missing.
                infos = GetAccessInfos(device, modifyPasswordString(device, DEFAULT_ROOT_PASSWORD));
            }
            else
            {
                infos = new List<AccessInfo>() { accessInfo };
            }
            
            // Passwords are cut to the length the device accepts: 31 characters, or 32 for new
            // models, whose passwords carry the one-character '!' prefix. For example, a
            // 40-character token becomes 41 characters with the prefix and is cut to "!" plus its
            // first 31 characters, the same value ChangePassword stored.
            int passwordLength = 31;
            if (newModelNames.Contains(device.ModelName))
            {
                passwordLength = 32;
            }

            foreach (var info in infos)
            {
                var tryCount = 0;
                while (tryCount < MAX_RETRY)
                {
                    // A new AccessInfo is built for each attempt so the truncation never alters
                    // the entries in infos.
                    AccessInfo tryInfo = new AccessInfo()
                    {
                        Authorized = info.Authorized,
                        Password = (info.Password.Length > passwordLength) ? info.Password.Substring(0, passwordLength) : info.Password
                    };

                    try
                    {
                        return await func.Invoke(tryInfo);
                    }
                    catch (UnauthorizedDeviceAccessException)
                    {
                        // A rejected password is not retried; the loop moves to the next
                        // candidate.
                        break;
                    }
                    catch (ErrorDeviceAccessException)
                    {
                        // Only this exception type is retried, and each retry comes after a
                        // one-second pause.
                        await Task.Delay(1000);
                        tryCount++;
                    }
                    catch (System.Threading.Tasks.TaskCanceledException ex)
                    {
                        LOGGER.Error("{0} : catch TaskCanceledException", device.Serial);
                        throw ex;
                    }
                    catch (System.Exception ex)
                    {
                        LOGGER.Error("{0} : catch unknown exception", device.Serial);
                        throw ex;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads model, firmware, build, addressing, DNS and user name in one GET_PARAM_URL request
        /// and parses them into a setting object. APIErrorPossibility is set here and cleared only
        /// on a success or a 401 reply, so it stays true when every attempt ends in an error. If
        /// all attempts are used up, the result is Device.DeviceSetting.CreateForbidden().
        /// </summary>
        public override async Task<Device.DeviceSetting> GetDeviceSetting(Device device)
        {
            device.APIErrorPossibility = true;
            return await ExecuteRequest<Device.DeviceSetting>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                                    String.Format(GET_PARAM_URL, device.IPAddress) +
                                    String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                        CanonDeviceSetting.MODEL_NAME,
                                        CanonDeviceSetting.FIRMWARE_VER,
                                        CanonDeviceSetting.BUILD_NUMBER,
                                        CanonDeviceSetting.BOOT_PROTO,
                                        CanonDeviceSetting.SUBNET_MASK,
                                        CanonDeviceSetting.DEFAULT_GW,
                                        CanonDeviceSetting.PRIMARY_DNS,
                                        CanonDeviceSetting.SECONDARY_DNS,
                                        CanonDeviceSetting.USER_NAME
                                        )), ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode && response.Content != null)
                {
                    Device.DeviceSetting deviceInfo = new CanonDeviceSetting()
                    {
                        Permission = true,
                        PasswordChanged = false
                    };
                    deviceInfo.From(await response.Content.ReadAsStringAsync());
                    // The address comes from the device object because the reply does not include
                    // it.
                    deviceInfo.IP = device.IPAddress; //NOT Contained in response;
                    // Any non-empty password other than the prefixed default counts as a changed
                    // login, for example the token-based password written during initialisation.
                    if (info.Password != modifyPasswordString(device, DEFAULT_ROOT_PASSWORD) && info.Password != "")
                    {
                        deviceInfo.PasswordChanged = true;
                    }
                    device.APIErrorPossibility = false;

                    // The za03 flag is read only on firmware major version 2 or later, or on
                    // product numbers in NEW_MODEL_IDS. All other devices report the flag as
                    // disabled.
                    if (deviceInfo.FirmwareVersion.Major >= 2 || NEW_MODEL_IDS.Contains(deviceInfo.ProductNumber))
                    {
                        HttpResponseMessage responseEvvoniaFunc = await HttpRequests.GetAsync2(new Uri(
                                     String.Format("http://" + device.IPAddress + "/admin/config?el=za03")), ROOT_USER, info.Password);

                        // If this second request fails, IsEvvoniaFunctionEnabled keeps its initial
                        // value, and the settings are still returned.
                        if (responseEvvoniaFunc.IsSuccessStatusCode && responseEvvoniaFunc.Content != null)
                        {
                            var parsedResponse = ParseParamString(await responseEvvoniaFunc.Content.ReadAsStringAsync());
                            string isEvvoniaFunctionEnabled;
                            // Only the exact value "1" counts as enabled; a missing key also gives
                            // false.
                            if(parsedResponse.TryGetValue("za03", out isEvvoniaFunctionEnabled) && isEvvoniaFunctionEnabled == "1")
                            {
                                (deviceInfo as CanonDeviceSetting).IsEvvoniaFunctionEnabled = true;
                            }
                            else
                            {
                                (deviceInfo as CanonDeviceSetting).IsEvvoniaFunctionEnabled = false;
                            }
                         }
                    }
                    else
                    {
                        (deviceInfo as CanonDeviceSetting).IsEvvoniaFunctionEnabled = false;
                    }
                    
                    return deviceInfo;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The device did answer, so the flag is cleared, and ExecuteRequest moves on
                    // to the next password.
                    device.APIErrorPossibility = false;
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                // Any other status is retried by ExecuteRequest after its one-second delay.
                throw ErrorDeviceAccessException.Instance;
            }, Device.DeviceSetting.CreateForbidden());
        }

        #endregion
        #region Application installation

        /// <summary>
        /// Downloads the device's /var/log/messages file through the FileData endpoint and writes
        /// the body to outputPath, overwriting any existing file. Returns false when every password
        /// and retry fails.
        /// </summary>
        public override async Task<bool> GetServerReport(Device device, String outputPath)
        {
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                    String.Format("http://{0}/-wvdata-/FileData?path=/var/log/messages", device.IPAddress)), ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode)
                {
                    using (var file = new System.IO.StreamWriter(outputPath, false))
                    {
                        await file.WriteAsync(await response.Content.ReadAsStringAsync());
                    }
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error GetServerReport: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        /// <summary>
        /// Older-model mode change used by InstallEvvoniaApplication before UploadApplication. It
        /// sends reboot?4 and then waits a fixed 20 seconds instead of polling.
        /// </summary>
        private async Task<bool> ChangeModeForUploadApplication(Device device)
        {
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                    String.Format("http://{0}/cgi-bin/reboot?4", device.IPAddress)), ROOT_USER, info.Password);
                // A 500 reply is accepted the same way as a 2xx reply.
                if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    await Task.Delay(20000);
                    LOGGER.Info("{0} : successful to change mode", device.Serial);
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // device might still be running the application
                    await Task.Delay(10000);
                    throw ErrorDeviceAccessException.Instance;
                }
                LOGGER.Error("{0} : Error ChangeModeForUploadApplicatio: status={1}", device.Serial, response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        /// <summary>
        /// New-model mode change. After the reboot request it watches the device go down and come
        /// back instead of waiting a fixed time. It first polls the bc01 config every 5 seconds, up
        /// to 30 times, until a 404 appears. It then polls the upload endpoint the same way until a
        /// success reply appears. Each phase can take about 150 seconds plus request time. A
        /// timeout returns false, which ExecuteRequest passes back without retrying.
        /// </summary>
        private async Task<bool> ChangeModeForUploadApplicationNewModel(Device device)
        {
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                var uri = new Uri(String.Format("http://{0}/cgi-bin/reboot?4", device.IPAddress));
                HttpResponseMessage response = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    uri = new Uri(String.Format("http://{0}/admin/config?el=bc01", device.IPAddress));
                    int tryCount;
                    // tryCount ends at 30 only when no 404 was seen; the check after the loop
                    // relies on that.
                    for (tryCount = 0; tryCount != 30; ++tryCount)
                    {
                        await Task.Delay(5 * 1000);
                        response = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                        if (response.StatusCode == HttpStatusCode.NotFound) // Service Unavailableにならないので仕方なく
                        {
                            break;
                        }
                    }
                    if (tryCount == 30) return false;

                    // In the second phase, a success reply from the upload endpoint means the
                    // device is ready for UploadApplication.
                    uri = new Uri(String.Format("http://{0}/-wvdata-/FileData?filetype=netcam", device.IPAddress));
                    for (tryCount = 0; tryCount != 30; ++tryCount)
                    {
                        await Task.Delay(5 * 1000);
                        response = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                        if (response.IsSuccessStatusCode)
                        {
                            break;
                        }
                    }
                    if (tryCount == 30) return false;

                    LOGGER.Info("{0} : successful to change mode", device.Serial);
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // device might still be running the application
                    await Task.Delay(10000);
                    throw ErrorDeviceAccessException.Instance;
                }
                LOGGER.Error("{0} : Error ChangeModeForUploadApplicatio: status={1}", device.Serial, response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        /// <summary>
        /// Polls a model-name query up to six times and returns true on the first success reply.
        /// Each attempt waits at most 10 seconds for its request. A request that times out is not
        /// cancelled; its task keeps running in the background.
        /// </summary>
        private async Task<bool> WaitWebServerRestart(Device device, string user, string password)
        {
            var uri = new Uri(String.Format(GET_PARAM_URL, device.IPAddress) + CanonDeviceSetting.MODEL_NAME);
            HttpResponseMessage message = null;
            for (int i = 0; i != 6; ++i)
            {
                Task task = Task.Run(async () =>
                {
                    message = await HttpRequests.GetAsync2(uri, user, password);
                });
                // WhenAny returns the request task only when it finished before the 10-second
                // delay, and only then is message examined.
                if (await Task.WhenAny(task, Task.Delay(10000)) == task && message != null && message.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the whole firmware file into memory and posts it as application/octet-stream with
        /// the X-VBtool header. New models use the netcam filetype endpoint and, after a good
        /// upload, are rebooted with reboot?2; the result is then that reboot's success. Older
        /// models upload to a temporary path and return true.
        /// </summary>
        public override async Task<bool> UploadApplication(Device device, string filePath)
        {
            byte[] data = null;
            using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
            }

            const string contentType = "application/octet-stream";
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "X-VBtool",  "VBfwtool"}
            };

            var uri = new Uri(String.Format("http://{0}/-wvdata-/FileData?filetype=netcam&fwupdate=yes&force=yes&init=yes", device.IPAddress));
            // The URI is chosen once, outside the lambda, so every retry posts to the same
            // endpoint.
            if (!NEW_MODEL_IDS.Contains(device.Model.ID))
            {
                uri = new Uri(String.Format("http://{0}/-wvdata-/FileData?path=/tmp/netcam_fw.0000&fwupdate=yes&force=yes&init=yes", device.IPAddress));
            }

            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                try
                {
                    HttpResponseMessage response = await HttpRequests.PostAsync2(uri, contentType, headers, data, ROOT_USER, info.Password);
                    if (response.IsSuccessStatusCode)
                    {
                        String result = await response.Content.ReadAsStringAsync();
                        // A success status whose body contains "NG" is treated as a failed upload,
                        // which ExecuteRequest retries.
                        if (result.Contains("NG"))
                        {
                            throw ErrorDeviceAccessException.Instance;
                        }
                        if (NEW_MODEL_IDS.Contains(device.Model.ID))
                        {
                            var reboot_response = await HttpRequests.GetAsync2(new Uri(
                                String.Format("http://{0}/cgi-bin/reboot?2", device.IPAddress)), ROOT_USER, info.Password);
                            return reboot_response.IsSuccessStatusCode;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw UnauthorizedDeviceAccessException.Instance;
                    }
                    LOGGER.Error("Error UploadApplication: status={0}", response.StatusCode);
                    throw ErrorDeviceAccessException.Instance;
                }
                catch (HttpRequestException)
                {
                    throw ErrorDeviceAccessException.Instance;
                }
            }, false);
        }

        /// <summary>
        /// Waits 20 seconds, then polls GetDeviceSetting every 10 seconds, up to 120 times (about
        /// 20 minutes plus request time), until a firmware version and a non-empty build number
        /// come back. Those two values are copied into device.DeviceInfo before true is returned.
        /// Exceptions during a poll are ignored and polling continues.
        /// </summary>
        public override async Task<bool> WaitAfterInstall(Device device)
        {
            await Task.Delay(20 * 1000);

            for (int i = 0; i != 120; ++i)
            {
                try
                {
                    Device.DeviceSetting newSetting = await GetDeviceSetting(device);
                    // Both values must be present and non-empty; anything else counts as the
                    // device not yet being ready.
                    if (newSetting != null && newSetting.FirmwareVersion != null && newSetting.BuildNumber != null &&
                        !string.IsNullOrEmpty(newSetting.FirmwareVersion.ToString()) && !string.IsNullOrEmpty(newSetting.BuildNumber))
                    {
                        device.DeviceInfo.FirmwareVersion = newSetting.FirmwareVersion;
                        device.DeviceInfo.BuildNumber = newSetting.BuildNumber;
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                await Task.Delay(10000);
            }
            return false;
        }

        public override async Task<bool> ReadyInstallationStatus(Device device)
        {

            await Task.Run(() =>
            {
                return;
            });
            return false;
        }

        /// <summary>
        /// Firmware install sequence: create the admin user when needed, switch the device into
        /// upload mode with the variant for its model, then upload the file. An exception from the
        /// first upload is retried once after 30 seconds, but a false result is not retried. An
        /// exception from the retry is caught by the outer block and returns false.
        /// </summary>
        public override async Task<bool> InstallEvvoniaApplication(Device device, string filePath)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    LOGGER.Error("{0} : Failed to init user", device.Serial);
                    return false;
                }
            }
            // The mode-change variant must match the upload URI that UploadApplication chooses
            // from the same NEW_MODEL_IDS check.
            if (NEW_MODEL_IDS.Contains(device.Model.ID))
            {
                if (!await ChangeModeForUploadApplicationNewModel(device))
                {
                    LOGGER.Error("{0} : Failed to change mode", device.Serial);
                    return false;
                }
            }
            else
            {
                if (!await ChangeModeForUploadApplication(device))
                {
                    LOGGER.Error("{0} : Failed to change mode", device.Serial);
                    return false;
                }
            }
            try
            {
                try
                {
                    if (!await UploadApplication(device, filePath))
                    {
                        LOGGER.Error("{0} : Failed to upload application", device.Serial);
                        return false;
                    }
                    else
                    {
                        LOGGER.Info("{0} : Successful to upload application.", device.Serial);
                    }
                }
                catch (Exception)
                {
                    LOGGER.Error("{0} : Failed to upload application, retry after 30 seconds.", device.Serial);

                    await Task.Delay(30000);

                    if (!await UploadApplication(device, filePath))
                    {
                        LOGGER.Error("{0} : Failed to upload application", device.Serial);
                        return false;
                    }
                    else
                    {
                        LOGGER.Info("{0} : Successful to upload application.", device.Serial);
                    }
                }
            }
            catch (Exception)
            {
                LOGGER.Error("{0} : Failed to upload application", device.Serial);
                return false;
            }

            return true;
        }
        #endregion
        #region IP address
        /// <summary>
        /// Switches the device to DHCP with a single BOOT_PROTO write and, on success, records the
        /// change in DeviceInfo. The admin user is created first when IsInitUserNeeded reports that
        /// it is needed.
        /// </summary>
        public override async Task<bool> SetDHCPEnable(Device device)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                                String.Format(SET_PARAM_URL, device.IPAddress)
                                + "&"
                                + Models.CanonDeviceSetting.BOOT_PROTO
                                + "="
                                + Models.CanonDeviceSetting.BOOT_PROTO_DHCP), ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode)
                {
                    device.DeviceInfo.SetDHCPSetting();
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error SetDHCPEnable: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        /// <summary>
        /// Writes fixed addressing in one request through SetDeviceSetting. ip, subnetMask and
        /// defaultGateway must be non-null because ToString is called on them. The DNS servers are
        /// optional and left out when null. On success each written value is copied into
        /// DeviceInfo, and device.IPAddress becomes the new address, so later requests go there.
        /// </summary>
        public override async Task<bool> SetIPAddress(Device device, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }

            var parameters = new Dictionary<string, string>
            {
                { Models.CanonDeviceSetting.BOOT_PROTO, Models.CanonDeviceSetting.BOOT_PROTO_FIXED_IP},
                { Models.CanonDeviceSetting.IP_ADDRESS, ip.ToString()},
                { Models.CanonDeviceSetting.SUBNET_MASK, subnetMask.ToString()},
                { Models.CanonDeviceSetting.DEFAULT_GW, defaultGateway.ToString()}
            };
            if (primaryDNS != null)
            {
                parameters.Add(
                    Models.CanonDeviceSetting.PRIMARY_DNS, primaryDNS.ToString()
                    );
            }
            if (secondaryDNS != null)
            {
                parameters.Add(
                    Models.CanonDeviceSetting.SECONDARY_DNS, secondaryDNS.ToString()
                    );
            }
            // SetDeviceSetting runs its own IsInitUserNeeded check and its own password retries
            // for this write.
            if (await SetDeviceSetting(device, parameters))
            {
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    device.DeviceInfo.SetValue(pair.Key, pair.Value);
                    device.IPAddress = ip.ToString();
                }

                LOGGER.Info("IP Setting Done. model:{0}, serial:{1}, ip:{2}, subnet:{3}, gateway:{4}, primary_dns:{5}, secondary_dns:{6}",
                    device.ModelName, device.Serial, ip, subnetMask, defaultGateway, primaryDNS, secondaryDNS);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Appends each pair to SET_PARAM_URL as "&amp;key=value", in the dictionary's enumeration
        /// order, and sends everything as one GET. Keys and values are inserted as given, so they
        /// must already be usable in a query string, such as dotted IP addresses.
        /// </summary>
        public override async Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                string setUrl = String.Format(SET_PARAM_URL, device.IPAddress);
                foreach (KeyValuePair<string, string> pair in parameterList)
                {
                    setUrl = setUrl + "&" + pair.Key + "=" + pair.Value;
                }
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(setUrl), ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode)
                {
                    return true;          
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error SetDeviceSetting: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        public override async Task<bool> SetDeviceToken(Device device)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }
            // The token is encrypted once, before the retry loop, so every attempt sends the same
            // za01 value. device.ServerInfo must be set and must carry a DeviceToken.
            string encryptedToken = JalveRen.Utils.CanonPasswordEncrypt.Encrypt
                (device.ServerInfo.DeviceToken, JalveRen.Utils.CanonPasswordEncrypt.CANON_TOKEN_LENGTH);
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                    String.Format(SET_PARAM_URL, device.IPAddress)
                    + "&za01="
                    + encryptedToken), ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error SetDeviceToken: msg={0}", response.ToString());
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        public override async Task<bool> ChangePassword(Device device, string password)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }

            // there is a character count limitation on Canon encryption.
            var requestPassword = (password.Length > 31) ? password.Substring(0, 31) : password;
            // The cut password is prefixed for new models and then encrypted. For example, a
            // 40-character token is cut to 31 characters and becomes 32 with the prefix on a new
            // model. That matches what ExecuteRequest later derives from the same token.
            string encryptedPassword = CanonPasswordEncrypt.Encrypt(modifyPasswordString(device, requestPassword), CanonPasswordEncrypt.CANON_PASS_LENGTH);
            Uri uri = new Uri(String.Format(SET_PARAM_URL, device.IPAddress) + "&aa11=" + encryptedPassword);
            // Authentication still uses the current password; the new one is only the aa11 value
            // in the URI.
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(uri, ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error SetDeviceToken: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        /// <summary>
        /// Sends params_init.cgi?level=2 and, on success, marks the password as unchanged in
        /// DeviceInfo so that later reads match the default-password state.
        /// </summary>
        public override async Task<bool> ResetFactoryDefault(Device device, bool hard)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }
            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                    String.Format("http://{0}/cgi-bin/params_init.cgi?level=2", device.IPAddress)), ROOT_USER, info.Password);
                if (response.IsSuccessStatusCode)
                {
                    device.DeviceInfo.PasswordChanged = false;
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error ResetFactoryDefault: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }

        /// <summary>
        /// Enables the za03 flag and returns true only when the reply confirms za03=1, after a
        /// 20-second wait. A success reply without that confirmation returns false directly, with
        /// no ExecuteRequest retries.
        /// </summary>
        public async Task<bool> EnableEvvoniaFunction(Device device)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return false;
                }
            }

            return await ExecuteRequest<bool>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                    String.Format(ENABLE_EVVONIA_FUNCTION_URL, device.IPAddress)), ROOT_USER, info.Password);
                if (response.Content != null && response.IsSuccessStatusCode)
                {
                    var parsedResponse = ParseParamString(await response.Content.ReadAsStringAsync());
                    string enabled;
                    if (parsedResponse.TryGetValue("za03", out enabled) && enabled == "1")
                    {
                        await Task.Delay(20000);
                        return true; // wait for rebooting
                    }
                    return false;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error EnableEvvoniaFunction: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, false);
        }
        #endregion
        #region Common

        /// <summary>
        /// Creates the admin login on a device that answered without credentials. It writes the
        /// user name (aa00) and the encrypted, prefixed default password (aa11) with empty
        /// credentials. It then polls ca00 with the new login up to 11 times, 2 seconds apart
        /// (about 22 seconds plus request time), and succeeds once CheckWebRequestStatus sees
        /// Status=0.
        /// </summary>
        private async Task<bool> InitUser(Device device)
        {
            String adminPass = JalveRen.Utils.CanonPasswordEncrypt.Encrypt(modifyPasswordString(device, DEFAULT_ROOT_PASSWORD), JalveRen.Utils.CanonPasswordEncrypt.CANON_PASS_LENGTH);
            var uri = new Uri(String.Format(SET_PARAM_URL, device.IPAddress) + "&aa00=" + ROOT_USER + "&aa11=" + adminPass);
            // Empty credentials are used because no login exists yet; IsInitUserNeeded confirmed
            // this with the same kind of request.
            HttpResponseMessage response = await HttpRequests.GetAsync2(uri, "", "");
            if (response.IsSuccessStatusCode && response.Content != null)
            {
                uri = new Uri(String.Format(GET_PARAM_URL, device.IPAddress) + "ca00");
                for (int tryCount = 0; tryCount != 11; ++tryCount)
                {
                    response = await HttpRequests.GetAsync2(uri, ROOT_USER, modifyPasswordString(device, DEFAULT_ROOT_PASSWORD));
                    if (response.IsSuccessStatusCode && response.Content != null)
                    {
                        if (CheckWebRequestStatus(await response.Content.ReadAsStringAsync()) == true)
                        {
                            return true;
                        }
                    }
                    await Task.Delay(2000); // wait for rebooting
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the result of the first "Status" line: true only when its value is "0". A reply
        /// with no well-formed Status line gives false.
        /// </summary>
        private static Boolean CheckWebRequestStatus(String response)
        {
            // check Response data like below:
            //    ca00=12
            //    Status=0
            var lines = response.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < lines.Length; i++)
            {
                var keyAndVal = lines[i].Split(new[] { '=' });
                if (keyAndVal.Length == 2)
                {
                    var key = keyAndVal[0];
                    var val = keyAndVal[1];
                    if (key.Equals("Status"))
                    {
                        return val.Equals("0");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Newer models already on the latest firmware skip the download and install. They only get
        /// the function enabled and, outside shipping, the token-based password and the token, and
        /// the result is NoUpdate. All other devices get the firmware installed, and
        /// PostProcessForInitializeDevice then finishes the setup.
        /// </summary>
        public override async Task<InitializeDeviceResult> InitializeDevice(Device device, Boolean isShipping = false, bool isRegisteringSerial = true, InitializeDeviceProgressDelegate callback = null)
        {
            // A no-op callback lets every step below report progress without null checks.
            if (callback == null) callback = (dev, prog) => { };

            // Only devices in the OK status go on; any other status is reported as Unauthorized.
            if (device.DeviceStatus != Device.DeviceStatusCode.OK)
            {
                return InitializeDeviceResult.Unauthorized;
            }
            if (device.Model == Model.UNKNOWN)
            {
                return InitializeDeviceResult.UnknownModelID;
            }

            try
            {
                if (await IsInitUserNeeded(device))
                {
                    callback(device, InitializeDeviceProgress.ChangingSetting);
                    if (!await InitUser(device))
                    {
                        return InitializeDeviceResult.ChangeSettingFailed;
                    }
                }

                // During shipping the serial is registered with the server if it is not registered
                // yet, and ServerInfo is then reloaded so later steps see the server's new data.
                // Outside shipping the device must already be activated.
                if (isShipping)
                {
                    if (!device.ServerInfo.SerialRegisterd && isRegisteringSerial)
                    {
                        callback(device, InitializeDeviceProgress.RegisteringSerial);
                        if (!await EvvoniaService.RegistSerials(device.Model.ID, new List<string>() { device.Serial }))
                        {
                            return InitializeDeviceResult.RegisterSerialFailed;
                        }
                        device.ServerInfo = await EvvoniaService.GetDeviceInformation(device.Model.ID, device.Serial);
                        LOGGER.Info("{0} : Successful to registering serial", device.Serial);
                    }
                }
                else if (!device.ServerInfo.IsActivated)
                {
                    return InitializeDeviceResult.NotRegisterd;
                }

                // New models skip the download and install when their firmware already matches the
                // latest version.
                if(NEW_MODEL_IDS.Contains(device.Model.ID))
                {
                    // The firmware version text must split on a space into exactly two parts. The
                    // second part is compared as text with FwManager's latest version, so "A B" is
                    // compared through "B". Any other shape ends initialisation with
                    // CatchUnkownException.
                    var versionAndBuild = device.DeviceInfo.FirmwareVersion.ToString().Split(new[] { ' ' });
                    if(versionAndBuild.Length != 2)
                    {
                        return InitializeDeviceResult.CatchUnkownException;
                    }
                    var currentVersion = versionAndBuild[1];
                    var latestVersion = await FwManager.GetInstance().GetLatestFWVersion(device.Model.ID);
                    if (string.IsNullOrEmpty(latestVersion))
                    {
                        return InitializeDeviceResult.CatchUnkownException;
                    }

                    if(latestVersion == currentVersion)
                    {
                        // The za03 flag is enabled only when the last settings read reported it as
                        // off.
                        if(!(device.DeviceInfo as CanonDeviceSetting).IsEvvoniaFunctionEnabled)
                        {
                            callback(device, InitializeDeviceProgress.EnablingEvvoniaFunction);
                            if (!(await EnableEvvoniaFunction(device)))
                            {
                                LOGGER.Error("{0} : Failed to enabling evvonia function", device.Serial);
                                return InitializeDeviceResult.EnablingEvvoniaFunctionFailed;
                            }
                            else
                            {
                                LOGGER.Info("{0} : Successful to enabling evvonia function", device.Serial);
                            }
                        }

                        // The password is changed to the device token before the token is written.
                        // After the change, the token-based entry that GetAccessInfos puts first
                        // is the one that authenticates SetDeviceToken.
                        if (!isShipping)
                        {
                            callback(device, InitializeDeviceProgress.ChangingLoginInfo);
                            if (!await ChangePassword(device, device.ServerInfo.DeviceToken))
                            {
                                return InitializeDeviceResult.ChangeLoginInfoFailed;
                            }
                            callback(device, InitializeDeviceProgress.WritingToken);
                            if (!await SetDeviceToken(device))
                            {
                                return InitializeDeviceResult.WriteTokenFailed;
                            }
                            LOGGER.Info("{0} : Successful to set token and change Password", device.Serial);
                        }

                        return InitializeDeviceResult.NoUpdate;
                    }
                }

                callback(device, InitializeDeviceProgress.DownloadingLatestFW);
                String fwPath = await JalveRen.Utils.FwManager.GetInstance().GetFwPath(device);
                // A null firmware path ends initialisation with DownloadFWFailed before any device
                // change is made.
                if (fwPath == null)
                {
                    return InitializeDeviceResult.DownloadFWFailed;
                }

                callback(device, InitializeDeviceProgress.InstallingFW);
                // The install includes the mode change and upload; waiting for the new firmware
                // happens in PostProcessForInitializeDevice.
                if (!await InstallEvvoniaApplication(device, fwPath))
                {
                    return InitializeDeviceResult.InstallFWFailed;
                }

                callback(device, InitializeDeviceProgress.StartingFW);
                return await PostProcessForInitializeDevice(device, isShipping, callback);
            }
            catch (Exception)
            {
                // Any exception from the steps above, including those ExecuteRequest rethrows,
                // becomes CatchUnkownException.
                return InitializeDeviceResult.CatchUnkownException;
            }
        }

        /// <summary>
        /// Finishes setup after an install. It waits until the new firmware reports version and
        /// build, enables the za03 flag without first checking it, and outside shipping sets the
        /// token-based password and writes the token. These last two steps run in the same order as
        /// in InitializeDevice.
        /// </summary>
        public async Task<InitializeDeviceResult> PostProcessForInitializeDevice(Device device, Boolean isShipping = false,
                                                                                 InitializeDeviceProgressDelegate callback = null)
        {
            if (callback == null) callback = (dev, prog) => { };

            // WaitAfterInstall also refreshes the firmware version and build number in
            // device.DeviceInfo.
            if (!await WaitAfterInstall(device))
            {
                LOGGER.Error("{0} : Failed to ready installation", device.Serial);
                return InitializeDeviceResult.StartFWFailed;
            }
            LOGGER.Info("{0} : Successful to ready installation", device.Serial);

            callback(device, InitializeDeviceProgress.EnablingEvvoniaFunction);
            if (!(await EnableEvvoniaFunction(device)))
            {
                LOGGER.Error("{0} : Failed to enabling evvonia function", device.Serial);
                return InitializeDeviceResult.EnablingEvvoniaFunctionFailed;
            }
            LOGGER.Info("{0} : Successful to enabling evvonia function", device.Serial);

            // The password-then-token order matters here for the same reason as in
            // InitializeDevice: the token password must be in place before SetDeviceToken
            // authenticates with it.
            if (!isShipping)
            {
                callback(device, InitializeDeviceProgress.ChangingLoginInfo);
                if (!await ChangePassword(device, device.ServerInfo.DeviceToken))
                {
                    return InitializeDeviceResult.ChangeLoginInfoFailed;
                }
                callback(device, InitializeDeviceProgress.WritingToken);
                if (!await SetDeviceToken(device))
                {
                    return InitializeDeviceResult.WriteTokenFailed;
                }
                LOGGER.Info("{0} : Successful to set token and change Password", device.Serial);
            }
            return InitializeDeviceResult.OK;
        }

        public override async Task<bool> ExecuteApplication(Device device, bool onOff)
        {
            await Task.Run(() =>
            {
                //do nothing
                return;
            });
            return true;
        }

        protected override async Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip)
        {
            await Task.Run(() =>
            {
                //do nothing
                return;
            });
            return new List<DeviceApp>();
        }

        /// <summary>
        /// Returns the device's license text, or null when the admin user cannot be created or
        /// every password and retry fails. New models are read from an HTML page and other models
        /// from a text file.
        /// </summary>
        public override async Task<string> GetLicenseString(Device device)
        {
            if (await IsInitUserNeeded(device))
            {
                if (!await InitUser(device))
                {
                    return null;
                }
            }

            var licenseUrl = LICENSE_TXT_URL;
            if (NEW_MODEL_IDS.Contains(device.Model.ID))
            {
                licenseUrl = NEW_LICENSE_TXT_URL;
            }

            return await ExecuteRequest<string>(device, async (AccessInfo info) =>
            {
                HttpResponseMessage response = await HttpRequests.GetAsync2(new Uri(
                    String.Format(licenseUrl, device.IPAddress)), ROOT_USER, info.Password);
                // The whole body is returned as a string, with no parsing.
                if (response.Content != null && response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw UnauthorizedDeviceAccessException.Instance;
                }
                LOGGER.Error("Error GetLicenseString: status={0}", response.StatusCode);
                throw ErrorDeviceAccessException.Instance;
            }, null);
        }

        /// <summary>
        /// Sends a model and serial query with empty credentials. A success reply means the device
        /// answers without a login, which callers treat as a sign that InitUser must run before
        /// authenticated requests. Any other status, including 401, returns false.
        /// </summary>
        private async Task<bool> IsInitUserNeeded(Device device)
        {
            HttpResponseMessage firstResponse = await HttpRequests.GetAsync2(new Uri(
                            String.Format(GET_PARAM_URL, device.IPAddress)
                            +
                            String.Format("{0},{1}",
                                Models.CanonDeviceSetting.MODEL_NAME,
                                Models.CanonDeviceSetting.SERIAL_NUMBER)), "", "");
            return firstResponse.IsSuccessStatusCode && firstResponse.Content != null;
        }

        public override async Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration)
        {
            await Task.Run(() =>
            {
                //do nothing
                return;
            });
            return false;
        }

        public override async Task<List<WifiInfo>> FindAvailableWifis(Device device)
        {
            await Task.Run(() =>
            {
                //do nothing
                return;
            });
            return new List<WifiInfo>();
        }

        public override async Task<bool> SetWifiSetting(Device device, string ssid, string password)
        {
            await Task.Run(() =>
            {
                //do nothing
                return;
            });
            return false;
        }

        /// <summary>
        /// put the prefix "!" only on passwords in the new models.
        /// </summary>
        /// <param name="device">the target device</param>
        /// <param name="password">original password</param>
        /// <returns>modified password</returns>
        private string modifyPasswordString(Device device, String password)
        {
            // Only names in newModelNames get the prefix. Applying the method twice gives the same
            // value: "abc" becomes "!abc", and "!abc" stays "!abc".
            if (!newModelNames.Contains(device.ModelName))
            {
                return password;
            }
            if (!password.StartsWith("!"))
            {
                return "!" + password;
            }
            else
            {
                return password;
            }
        }
        #endregion
    }
}
