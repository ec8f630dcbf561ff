/*
 * Provides the shared base for per-vendor camera services. Subclasses implement the
 * device-specific requests, and this class drives discovery, model and permission checks, and the
 * multi-step initialization sequence on top of them. Requests wrapped in ExecuteRequest try the
 * device token from ServerInfo first and then the default password, retrying transient errors.
 * Discovery subscribes to a DiscoverServiceBase from DiscoverServiceFactory, collects callback
 * reports into discoveredDeviceMap keyed by address, and then turns them into Device objects.
 * InitializeDevice relies on Model, ServerInfo and DeviceInfo, which CheckDeviceInfo fills in.
 */
using JalveRen.Configures;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Linq;

namespace JalveRen.Services
{
    public abstract class DeviceServiceBase
    {
        /// <summary>
        /// Selects which discovery service DiscoverServiceFactory builds in DiscoverDevices and
        /// DiscoverDeviceWithAddress.
        /// </summary>
        public readonly DeviceVendor VENDOR;

        // Retry count when DeviceService uses ExecuteRequest()
        protected readonly int MAX_RETRY;

        // Accound ID for requesting to device
        protected readonly string ROOT_USER;

        // Default password for requesting to device
        protected readonly string DEFAULT_ROOT_PASSWORD;

        /// <summary>
        /// Installed app names are lower-cased before being compared with this value and with
        /// CLIENT_APP_NAME, so both only match when given in lower case.
        /// </summary>
        public readonly string AGENT_APP_NAME;
        // Application name used as a Camera
        public readonly string CLIENT_APP_NAME;

        protected static NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These model names are allowed when the kitting type is LocalHybrid. Matching is an
        /// exact, case-sensitive Contains on Device.ModelName.
        /// </summary>
        protected static readonly HashSet<string> localHybridAvailableModels = new HashSet<string>() { "AXIS M2035-LE", "AXIS M3085-V", "VIVOTEK FD9389-EHV-v2" };

        public delegate void InitializeDeviceProgressDelegate(Device device, InitializeDeviceProgress progress);

        /// <summary>
        /// Receives the progress values that ProgressCallback forwards from the discovery services
        /// created in DiscoverDevices and DiscoverDeviceWithAddress.
        /// </summary>
        public DiscoverServiceBase.ProgressEventHandler ProgressHandler;

        public abstract Task<bool> InstallEvvoniaApplication(Device device, string filePath);

        public abstract Task<Device.DeviceSetting> GetDeviceSetting(Device device);

        public abstract Task<bool> GetServerReport(Device device, string outputPath);

        /// <summary>
        /// Takes the user, password and address directly, so GetApplicationList can pass each
        /// credential that ExecuteRequest tries.
        /// </summary>
        protected abstract Task<List<DeviceApp>> RequestApplicationList(string user, string password, string ip);

        public abstract Task<bool> ExecuteApplication(Device device, bool onOff);

        public abstract Task<bool> UploadApplication(Device device, string filePath);

        public abstract Task<bool> SetDHCPEnable(Device device);

        public abstract Task<bool> SetIPAddress(Device device, IPAddress ip, IPAddress subnetMask, IPAddress defaultGateway, IPAddress primaryDNS, IPAddress secondaryDNS);

        public abstract Task<bool> FlashingLED(Device device, List<CameraLEDColors> colors, uint interval, uint duration);

        public abstract Task<List<WifiInfo>> FindAvailableWifis(Device device);

        public abstract Task<bool> SetWifiSetting(Device device, string ssid, string password);

        public abstract Task<bool> SetDeviceSetting(Device device, Dictionary<string, string> parameterList);

        public abstract Task<bool> ReadyInstallationStatus(Device device);

        public abstract Task<bool> SetDeviceToken(Device device);

        public abstract Task<bool> ChangePassword(Device device, string password);

        public abstract Task<bool> ResetFactoryDefault(Device device, bool hard);

        public abstract Task<string> GetLicenseString(Device device);

        // Holding discovered devices
        protected ConcurrentDictionary<string, IDiscoveredDevice> discoveredDeviceMap = new ConcurrentDictionary<string, IDiscoveredDevice>();


        public DeviceServiceBase(DeviceVendor vendor, string rootUser, string defaultRootPassword
            , string clientAppName = "safiecam", string agentAppName = "safieagent", int maxRetry = 2)
        {
            VENDOR = vendor;
            ROOT_USER = rootUser;
            DEFAULT_ROOT_PASSWORD = defaultRootPassword;
            MAX_RETRY = maxRetry;
            AGENT_APP_NAME = agentAppName;
            CLIENT_APP_NAME = clientAppName;
        }

        /// <summary>
        /// ExecuteRequest runs this with one credential at a time.
        /// UnauthorizedDeviceAccessException means the credential was rejected, and
        /// ErrorDeviceAccessException means the failure was transient.
        /// </summary>
        protected delegate Task<T> RequestToDevice<T>(AccessInfo info);

        /// <summary>
        /// Tries each credential in order, with up to MAX_RETRY attempts each, and returns the
        /// first successful result. If none succeeds, it returns defaultValue instead of throwing.
        /// Example with a device token and MAX_RETRY 2: the token fails twice with
        /// ErrorDeviceAccessException, waiting 1 s after each failure, and then the default
        /// password gets two attempts. That is at most four calls and about 4 s of waiting.
        /// </summary>
        protected virtual async Task<T> ExecuteRequest<T>(Device device, RequestToDevice<T> func, T defaultValue, AccessInfo accessInfo = null)
        {
            var infos = default(List<AccessInfo>);

            // Passing accessInfo pins the request to that single credential; otherwise
            // GetAccessInfos builds the list.
            if (accessInfo == null)
            {
                infos = GetAccessInfos(device, DEFAULT_ROOT_PASSWORD);
            }
            else
            {
                infos = new List<AccessInfo> { accessInfo };
            }

            foreach (var info in infos)
            {
                var retry = 0;

                while (retry < MAX_RETRY)
                {
                    try
                    {
                        return await func(info);  // Success
                    }
                    catch (UnauthorizedDeviceAccessException)
                    {
                        // A rejected credential is not retried, and the loop moves on to the next
                        // credential.
                        break;
                    }
                    catch (ErrorDeviceAccessException)  // Retry
                    {
                        // This wait also runs after the final attempt, before the loop moves on to
                        // the next credential.
                        await Task.Delay(1000);
                        retry++;
                    }
                    catch (TaskCanceledException ex)
                    {
                        // Cancellation and any other unexpected error stop all remaining attempts
                        // and reach the caller after the serial is logged.
                        LOGGER.Error("{0} : catch TaskCanceledException", device.Serial);
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        LOGGER.Error("{0} : catch exception", device.Serial);
                        throw ex;
                    }
                }
            }
            return defaultValue;
        }

        protected virtual List<AccessInfo> GetAccessInfos(Device device, string defaultPass)
        {
            // The default password is always the last candidate, and every entry starts with
            // Authorized false.
            var infos = new List<AccessInfo>() {
                    new AccessInfo() { Authorized = false, Password = defaultPass },
            };
            // A known device token goes to the front, so it is tried before the default password.
            if (device.ServerInfo != null && device.ServerInfo.DeviceToken != null)
            {
                infos.Insert(0, new AccessInfo() { Authorized = false, Password = device.ServerInfo.DeviceToken });
            }
            return infos;
        }

        protected void ProgressCallback(object sender, int progress)
        {
            // The null-conditional call lets discovery run even when nothing has subscribed.
            ProgressHandler?.Invoke(sender, progress);
        }


        public virtual async Task<List<Device>> DiscoverDevices()
        {
            // Results from earlier runs are dropped. During the Discover call below, only
            // DiscoveredDeviceCallback fills the map.
            discoveredDeviceMap.Clear();

            var service = DiscoverServiceFactory.Factory(VENDOR);

            service.DiscoverUpdate += DiscoveredDeviceCallback;

            service.ProgressUpdate += ProgressCallback;
            // After Discover completes, the map holds one entry per chosen address.
            await service.Discover(2000);

            var deviceList = new List<Device>();
            foreach (var kvp in discoveredDeviceMap)
            {
                // The key is the address that DiscoveredDeviceCallback selected. It may be
                // link-local rather than discovered.IPAddress.
                var ip = kvp.Key;
                var discovered = kvp.Value;

                var device = new Device()
                {
                    Serial = discovered.SerialNumber,
                    IPAddress = ip,
                    ModelName = discovered.GetModelName()
                };

                // In LocalHybrid kitting, only models listed in localHybridAvailableModels are
                // kept; other kitting types keep every discovered device.
                if (AppConfig.Instance.KittingType == E_KittingType.LocalHybrid) // フィルタ前提
                {
                    if (!localHybridAvailableModels.Contains(device.ModelName))
                    {
                        device = null;
                    }
                }
                if (device != null)
                {
                    deviceList.Add(device);
                }
            }
            return deviceList;
        }

        /// <summary>
        /// Probes a single address with ROOT_USER and the default password, and returns null when
        /// nothing is found. If the device flags its address as invalid ("yes"), the link-local
        /// address is used. Unlike the other builders, this one takes RawModelName rather than
        /// GetModelName().
        /// </summary>
        public virtual async Task<Device> DiscoverDeviceWithAddress(string ip, string model = null, string serial = null)
        {
            var service = DiscoverServiceFactory.Factory(VENDOR);
            service.ProgressUpdate += ProgressCallback;
            var discoveredDevice = await service.DiscoverAddress(ip, ROOT_USER, DEFAULT_ROOT_PASSWORD);
            if (discoveredDevice != null)
            {
                return new Device()
                {
                    Serial = discoveredDevice.SerialNumber,
                    IPAddress = discoveredDevice.InvalidIPAddress != "yes"
                        ? discoveredDevice.IPAddress : discoveredDevice.LinklocalAddress,
                    ModelName = discoveredDevice.RawModelName,
                    Dest = discoveredDevice.Destination
                };
            }
            return null;
        }

        /// <summary>
        /// Chooses the address the same way as DiscoveredDeviceIPAddressSetting but also applies
        /// the LocalHybrid model filter. It returns null both when no address is usable and when
        /// the model is not allowed.
        /// </summary>
        public virtual async Task<Device> CreateDeviceFromIDiscoveredDevice(IDiscoveredDevice discovered)
        {
            // inner method
            Func<string> _IPAddressDecision = () => 
            {
                // An empty IPAddress or an InvalidIPAddress of "yes" falls back to the link-local
                // address. When neither address is usable, the returned null ends the method
                // early.
                if (!string.IsNullOrEmpty(discovered.IPAddress) && discovered.InvalidIPAddress != "yes")
                {
                    return discovered.IPAddress;
                }
                if (!string.IsNullOrEmpty(discovered.LinklocalAddress))
                {
                    return discovered.LinklocalAddress;
                }
                return null;
            };
            var ipAddress = _IPAddressDecision();
            if(ipAddress == null)
            {
                LOGGER.Info("DiscoveredDeviceIPAddressSetting : No valid address: {0}", discovered.SerialNumber);
                return null;
            }
            var device = new Device()
            {
                ModelName = discovered.GetModelName(),
                IPAddress = ipAddress,
                Serial = discovered.SerialNumber,
                Dest = discovered.Destination
            };
            // check hybrid
            if (AppConfig.Instance.KittingType == E_KittingType.LocalHybrid) // フィルタ前提
            {
                if (!localHybridAvailableModels.Contains(device.ModelName))
                {
                    return null;
                }
            }
            if (discovered.InvalidIPAddress != "yes")
            {
                LOGGER.Info("DiscoveredDeviceIPAddressSetting : Discovered! -> {0} {1} {2} {3} {4} {5} {6} {7}",
                    discovered.SerialNumber, discovered.IPAddress, discovered.LinklocalAddress, discovered.InvalidIPAddress,
                    discovered.DnsName, discovered.Brand, discovered.RawModelName, discovered.Name);
            } else
            {
                LOGGER.Info("Use LinklocalAddress: {0} {1}", discovered.SerialNumber, discovered.LinklocalAddress);
            }
            await Task.Run(() => { });  // nothing to do
            return device;
        }


        /// <summary>
        /// Static form of the same address choice without the LocalHybrid check, so it can return
        /// devices that CreateDeviceFromIDiscoveredDevice would reject.
        /// </summary>
        public static Device DiscoveredDeviceIPAddressSetting(IDiscoveredDevice discovered)
        {
            string ipAddress;

            if (!string.IsNullOrEmpty(discovered.IPAddress)
                && discovered.InvalidIPAddress != "yes")
            {
                ipAddress = discovered.IPAddress;
            }
            else if (!string.IsNullOrEmpty(discovered.LinklocalAddress))
            {
                ipAddress = discovered.LinklocalAddress;
            }
            else
            {
                LOGGER.Info("DiscoveredDeviceIPAddressSetting : No valid address: {0}", discovered.SerialNumber);
                return null;
            }

            var device = new Device()
            {
                ModelName = discovered.GetModelName(),
                IPAddress = ipAddress,
                Serial = discovered.SerialNumber,
                Dest = discovered.Destination
            };

            if (discovered.InvalidIPAddress != "yes")
            {
                LOGGER.Info("DiscoveredDeviceIPAddressSetting : Discovered! -> {0} {1} {2} {3} {4} {5} {6} {7}",
                    discovered.SerialNumber, discovered.IPAddress, discovered.LinklocalAddress, discovered.InvalidIPAddress,
                    discovered.DnsName, discovered.Brand, discovered.RawModelName, discovered.Name);
            }
            else
            {
                LOGGER.Info("Use LinklocalAddress: {0} {1}", discovered.SerialNumber, discovered.LinklocalAddress);
            }

            return device;
        }


        /// <summary>
        /// Resolves device.Model from two lookup maps. The normalized product number is used when
        /// DeviceInfo.Permission is set, and the normalized model name is used if the result is
        /// still UNKNOWN. Normalizing trims, strips spaces and hyphens, and upper-cases, so " ab-12
        /// c" becomes "AB12C".
        /// </summary>
        protected void GetModelID(Device device, ConcurrentDictionary<string, Model> idModelMap, ConcurrentDictionary<string, Model> descriptionModelMap)
        {
            if (device.DeviceInfo.Permission)
            {
                var id = device.DeviceInfo.ProductNumber?.Trim().Replace(" ", "").Replace("-", "").ToUpper();
                LOGGER.Info("Find model with ModelID: " + id);
                // GetOrAdd stores Model.UNKNOWN for a missing key. The map therefore gains an
                // entry for each unknown id, and later lookups of that id also return UNKNOWN.
                device.Model = idModelMap.GetOrAdd(id, Model.UNKNOWN);
            }
            // Without permission, device.Model keeps whatever value it held before, and only an
            // UNKNOWN value triggers the description lookup.
            if (device.Model == Model.UNKNOWN)
            {
                var desc = device.ModelName?.Trim().Replace(" ", "").Replace("-", "").ToUpper();
                LOGGER.Info("Find Model with Description: " + desc);
                device.Model = descriptionModelMap.GetOrAdd(desc, Model.UNKNOWN);
            }
        }

        /// <summary>
        /// Reads the settings, resolves the model, fetches server information, and maps the two
        /// permissions to a result. No device and no server permission gives Unauthorized. Server
        /// permission alone gives OK. Device permission without server permission gives
        /// OKButGetTokenFailed, and both permissions give OK.
        /// </summary>
        public virtual async Task<CheckDeviceInfoResult> CheckDeviceInfo(Device device)
        {
            // Root user with default password
            try
            {
                // Any exception from this first read ends the check: cancellation maps to Timeout
                // and everything else to CatchUnknownException.
                device.DeviceInfo = await GetDeviceSetting(device);
            }
            catch (TaskCanceledException)
            {
                LOGGER.Error("Timeout");
                return CheckDeviceInfoResult.Timeout;
            }
            catch (Exception)
            {
                LOGGER.Error("Unknown Exception");
                return CheckDeviceInfoResult.CatchUnknownException;
            }

            if (device.DeviceInfo.Permission)
            {
                // The product number is tried only when the settings were readable; the model name
                // from discovery is the fallback.
                device.Model = await DeviceModelService.GetModel(device.DeviceInfo.ProductNumber);
            }

            if (device.Model == Model.UNKNOWN)
            {
                device.Model = await DeviceModelService.GetModel(device.ModelName);
            }

            if (device.Model == Model.UNKNOWN)
            {
                // An unknown model marks the server side as forbidden, so ServerInfo is not left
                // null on this path.
                device.ServerInfo = Device.ServerSetting.CreateForbidden();
                return CheckDeviceInfoResult.UnknownModelID;
            }


            // ServerInfo is fetched before the second read below. For requests made through
            // ExecuteRequest, GetAccessInfos can then offer ServerInfo.DeviceToken ahead of the
            // default password.
            device.ServerInfo = await EvvoniaService.GetDeviceInformation(device.Model.ID, device.Serial);

            if (!device.DeviceInfo.Permission)
            {
                try
                {
                    // This second read is for devices that refused the first one. Its result
                    // replaces DeviceInfo, including Permission.
                    device.DeviceInfo = await GetDeviceSetting(device);
                }
                catch (TaskCanceledException)
                {
                    LOGGER.Error("Timeout");
                    return CheckDeviceInfoResult.Timeout;
                }
                catch (Exception)
                {
                    LOGGER.Error("Unknown Exception");
                    return CheckDeviceInfoResult.CatchUnknownException;
                }
            }

            if (!device.DeviceInfo.Permission)
            {
                if (!device.ServerInfo.Permission)
                {
                    return CheckDeviceInfoResult.Unauthorized;
                }
                else
                {
                    return CheckDeviceInfoResult.OK;
                }
            }
            else
            {
                if (!device.ServerInfo.Permission)
                {
                    return CheckDeviceInfoResult.OKButGetTokenFailed;
                }
                else
                {
                    return CheckDeviceInfoResult.OK;
                }
            }
        }

        /// <summary>
        /// Polls every 5 s until the client app reports running, with the first check coming after
        /// the first delay. On success it refreshes DeviceInfo only if the new read has permission,
        /// and it returns true either way. After 24 polls without success it returns false.
        /// </summary>
        public virtual async Task<bool> WaitAfterInstall(Device device)
        {
            for (int timeout = 0; timeout != 24; ++timeout)  // up to 2 min
            {
                await Task.Delay(5000);
                if (await IsEvvoniaApplicationRunning(device, CLIENT_APP_NAME))
                {
                    var setting = await GetDeviceSetting(device);
                    if (setting.Permission)
                    {
                        device.DeviceInfo = setting;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the agent and client versions and indexes from the camera's application list.
        /// </summary>
        protected void SetEvvoniaApps(Device.DeviceSetting setting, List<DeviceApp> apps)
        {
            // Later matching entries overwrite earlier ones. Apps with other names are ignored and
            // leave the fields unchanged.
            foreach (var app in apps)
            {
                if (app.Name.ToLower() == AGENT_APP_NAME)
                {
                    setting.EvvoniaAgentVersion = app.Version;
                    setting.EvvoniaAgentIndex = app.Index;
                }
                else if (app.Name.ToLower() == CLIENT_APP_NAME)
                {
                    setting.EvvoniaClientVersion = app.Version;
                    setting.EvvoniaClientIndex = app.Index;
                }
            }
        }

        /// <summary>
        /// Uploads the client package, waits until the camera lists it, and starts it unless it
        /// is already running.
        /// </summary>
        protected async Task<bool> UploadAndStartEvvoniaApplication(Device device, string filePath)
        {
            // Each step stops the sequence at the first failure and logs the serial.
            if (!await UploadApplication(device, filePath))
            {
                LOGGER.Error("{0} : Failed to upload application", device.Serial);
                return false;
            }
            if (!await ReadyInstallationStatus(device))
            {
                LOGGER.Error("{0} : Failed to ready installation", device.Serial);
                return false;
            }
            // Because of short-circuiting, ExecuteApplication runs only when the client is not
            // already running, and only a failure of that call ends in false.
            if (!await IsEvvoniaApplicationRunning(device, CLIENT_APP_NAME)
                && !await ExecuteApplication(device, true))
            {
                LOGGER.Error("{0} : Failed to start application", device.Serial);
                return false;
            }
            return true;
        }

        protected async Task<bool> IsEvvoniaApplicationRunning(Device device, string appName)
        {
            // When every credential is rejected or keeps failing transiently, GetApplicationList
            // returns an empty list, so this reports false.
            var appList = await GetApplicationList(device);
            foreach (var app in appList)
            {
                // Only the device-side name and status are lower-cased, so appName must already be
                // in lower case.
                if (app.Name.ToLower() == appName && app.Status.ToLower() == "running")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the setup stages in a fixed order: settings, firmware download, install and start,
        /// then, outside shipping, token and password. Each stage is reported through callback
        /// before it starts, and the first failing stage decides the result. Any exception maps to
        /// CatchUnkownException.
        /// </summary>
        public virtual async Task<InitializeDeviceResult> InitializeDevice(Device device, bool isShipping = false, bool isRegisteringSerial = true, InitializeDeviceProgressDelegate callback = null)
        {
            // A no-op default lets every stage call callback without a null check.
            if (callback == null) callback = ((Device dev, InitializeDeviceProgress progress) => { });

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
                // Shipping registers the serial when needed and then refreshes ServerInfo.
                // Otherwise the device must already be activated.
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
                    }
                }
                else
                {
                    if (!device.ServerInfo.IsActivated)
                    {
                        return InitializeDeviceResult.NotRegisterd;
                    }
                }

                // Change setting
                callback(device, InitializeDeviceProgress.ChangingSetting);
                if (!await SetDeviceSetting(device, device.DeviceInfo.GetDefaultSetting()))
                {
                    return InitializeDeviceResult.ChangeSettingFailed;
                }

                // Download latest fw
                callback(device, InitializeDeviceProgress.DownloadingLatestFW);
                var fwPath = await FwManager.GetInstance().GetFwPath(device);
                if (fwPath == null)
                {
                    return InitializeDeviceResult.DownloadFWFailed;
                }

                // Install latest fw
                callback(device, InitializeDeviceProgress.InstallingFW);
                if (!await InstallEvvoniaApplication(device, fwPath))
                {
                    return InitializeDeviceResult.InstallFWFailed;
                }

                // Start fw
                callback(device, InitializeDeviceProgress.StartingFW);
                if (!await WaitAfterInstall(device))
                {
                    return InitializeDeviceResult.StartFWFailed;
                }

                // for shipping from shipping server
                if (isShipping)
                {
                    return InitializeDeviceResult.OK;
                }

                // Write device token 
                callback(device, InitializeDeviceProgress.WritingToken);
                // The token is written before the password change, and the new password is that
                // same token. The first candidate from GetAccessInfos then matches the changed
                // password.
                if (!await SetDeviceToken(device))
                {
                    return InitializeDeviceResult.WriteTokenFailed;
                }

                // Change Password
                callback(device, InitializeDeviceProgress.ChangingLoginInfo);
                var newPass = device.ServerInfo.DeviceToken;
                if (device.DeviceInfo.Vendor == DeviceVendor.IPRO)
                {
                    // NOTE Password should NOT be changed for IPRO....
                    newPass = DEFAULT_ROOT_PASSWORD;
                }
                if (!await ChangePassword(device, newPass))
                {
                    return InitializeDeviceResult.ChangeLoginInfoFailed;
                }
                return InitializeDeviceResult.OK;
            }
            catch (Exception)
            {
                return InitializeDeviceResult.CatchUnkownException;
            }
        }

        public async Task<List<DeviceApp>> GetApplicationList(Device device)
        {
            // Always uses ROOT_USER; only the password changes between the credentials
            // ExecuteRequest tries. The result is an empty list when none succeeds.
            return await ExecuteRequest(device, async delegate (AccessInfo info)
            {
                return await RequestApplicationList(ROOT_USER, info.Password, device.IPAddress);
            }, new List<DeviceApp>());
        }

        /// <summary>
        /// The base version does no device work and reports failure. The base UpgradeSystemFirmware
        /// and FormatSDCard below likewise do nothing, but they report success.
        /// </summary>
        public virtual async Task<bool> RestartEvvoniaClient(Device device)
        {
            await Task.Run(() => { });
            return false;
        }

        /// <summary>
        /// Called by the discovery service for each report. It picks the address the same way as
        /// the other builders and stores the report in discoveredDeviceMap under that address;
        /// reports with no usable address are dropped.
        /// </summary>
        protected void DiscoveredDeviceCallback(object sender, IDiscoveredDevice discovered)
        {
            LOGGER.Info("Discovered! -> {0} {1} {2} {3} {4} {5} {6} {7}",
                discovered.SerialNumber, discovered.IPAddress, discovered.LinklocalAddress, discovered.InvalidIPAddress,
                discovered.DnsName, discovered.Brand, discovered.RawModelName, discovered.Name);

            string ipAddress;

            if (!string.IsNullOrEmpty(discovered.IPAddress)
                && discovered.InvalidIPAddress != "yes")
            {
                ipAddress = discovered.IPAddress;
            }
            else if (!string.IsNullOrEmpty(discovered.LinklocalAddress))
            {
                LOGGER.Info("Use LinklocalAddress: {0} {1}", discovered.SerialNumber, discovered.LinklocalAddress);
                ipAddress = discovered.LinklocalAddress;
            }
            else
            {
                LOGGER.Info("No valid address: {0}", discovered.SerialNumber);
                return;
            }

            // When an address repeats, the stored report is kept unless the new one has a
            // RawModelName and a valid address flag while the stored one was flagged "yes". For
            // example, a stored invalid report is replaced by a valid report with a model name,
            // but a new report without a model name never replaces anything.
            discoveredDeviceMap.AddOrUpdate(ipAddress, discovered, delegate (string key, IDiscoveredDevice oldValue)
            {
                if (discovered.RawModelName != null)
                {
                    if (oldValue.InvalidIPAddress == "yes" && discovered.InvalidIPAddress != "yes")
                    {
                        return discovered;
                    }
                    return oldValue;
                }
                else
                {
                    return oldValue;
                }
            });
        }

        public virtual async Task<bool> UpgradeSystemFirmware(Device device, InitializeDeviceProgressDelegate callback = null)
        {
            await Task.Run(() => { });
            return true;
        }

        public virtual async Task<InitializeDeviceResult> FormatSDCard(Device device, InitializeDeviceProgressDelegate callback = null)
        {
            await Task.Run(() => { });
            return InitializeDeviceResult.OK;
        }
    }
}
