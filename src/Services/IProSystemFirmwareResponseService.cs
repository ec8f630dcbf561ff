/*
 * Decides whether and to what version an IPro device's firmware may be upgraded, and gives the
 * download URL and hash for an allowed version. GetFirmwareResponse fetches each model's firmware
 * list once, under a per-model semaphore, and caches both the default entry (in the base
 * Responses) and a version-keyed map of every entry (in the static responseAllFirmware).
 * IsNeedUpgrade and CanUpgradeVersion read that cache and then apply CheckNormalUpgradable's
 * architecture rules. GetFirmwareURL and GetFirmwareHash call CanUpgradeVersion first, which fills
 * the cache that their lookups need. The data-contract classes describe a JSON reply with optional
 * data and error parts.
 */
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Services
{
    /// <summary>
    /// Members missing from the JSON stay at their defaults, so Data or Error may be null and a
    /// reader should check both.
    /// </summary>
    [DataContract]
    public class VapixResponseObject
    {
        public VapixResponseObject()
        {

        }

        [DataMember(Name = "apiVersion")]
        public string ApiVersion { get; set; }

        [DataMember(Name = "context")]
        public string Context { get; set; }

        [DataMember(Name = "method")]
        public string Method { get; set; }

        [DataMember(Name = "data")]
        public VapixFirmwareConfirmDataObject Data { get; set; }

        [DataMember(Name = "error")]
        public VapixFirmwareConfirmErrorObject Error { get; set; }
    }




    [DataContract]
    public class VapixFirmwareConfirmDataObject
    {
        [DataMember(Name = "activeFirmwareVersion")]
        public string ActiveFirmwareVersion { get; set; }

        [DataMember(Name = "activeFirmwarePart")]
        public string ActiveFirmwarePart { get; set; }

        [DataMember(Name = "inactiveFirmwareVersion")]
        public string InactiveFirmwareVersion { get; set; }

        /// <summary>
        /// Nullable, so a missing member reads as null rather than false; the wire name is matched
        /// exactly as spelled here.
        /// </summary>
        [DataMember(Name = "isCommited")]
        public bool? IsCommitted { get; set; }


        [DataMember(Name = "LastUpgradeAt")]
        public string LastUpgradeAt { get; set; }


    }

    [DataContract]
    public class VapixFirmwareConfirmErrorObject
    {
        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

    }


    public class IProSystemFirmwareResponseService: SystemFirmwareResponseService
    {
        /// <summary>
        /// Static, so every instance shares it: model ID maps to a table of that model's firmware
        /// entries, keyed by the entry version's ToString() form.
        /// </summary>
        protected static ConcurrentDictionary<string, ConcurrentDictionary<string, SystemFirmwareResponseBase>> responseAllFirmware = new ConcurrentDictionary<string, ConcurrentDictionary<string, SystemFirmwareResponseBase>>();

        public IProSystemFirmwareResponseService(EvvoniaService service) : base(service)
        {

        }

        /// <summary>
        /// Returns true only for s2 or s3l devices whose current and target versions meet that
        /// architecture's rule; any other architecture gets false.
        /// </summary>
        protected bool CheckNormalUpgradable(Device device, Models.Version newVer)
        {
            var currentVer = device.DeviceInfo.FirmwareVersion;
            IProDeviceSetting settings = device.DeviceInfo as IProDeviceSetting;
            if (settings.ArchitectureID == IProDeviceSetting.IPRO_ARCHITECTURE_ID.s2)
            {
                // Example, as ordered by Version.CompareTo: current 2.40 allows 2.45 but not 2.60.
                // Current 9.48 is caught here even though it is above 2.49, so it gets the
                // below-2.50 rule.
                if (currentVer.CompareTo(Version.Of("2.49")) < 0 || currentVer.CompareTo(Version.Of("9.48")) == 0)
                {
                    if (newVer.CompareTo(Version.Of("2.50")) < 0)
                    {
                        return true;
                    }
                }
                else if (currentVer.CompareTo(Version.Of("2.49")) >= 0)
                {
                    // Current 2.49 or later needs a target above 2.52: 2.53 passes, 2.52 does not.
                    if (newVer.CompareTo(Version.Of("2.52")) > 0)
                    {
                        return true;
                    }
                }
            }else if (settings.ArchitectureID == IProDeviceSetting.IPRO_ARCHITECTURE_ID.s3l)
            {
                // Either condition is enough: 2.30 or later always passes, and so does any target
                // not older than the current version.
                if (newVer.CompareTo(Version.Of("2.30"))>=0||(newVer.CompareTo(currentVer)>=0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when the model has no list or no default entry, or when the device already
        /// runs the default version; the requested version is then judged only by
        /// CheckNormalUpgradable.
        /// </summary>
        public async Task<bool> CanUpgradeVersion(Device device, string newVerStr)
        {
            var firmwareResponse = await GetFirmwareResponse(device.Model.ID);
            if(firmwareResponse == null)
            {
                return false;
            }

            // 現在のバージョンと同じならアップグレード対象外
            if (device.DeviceInfo.FirmwareVersion != null && firmwareResponse.Version==device.DeviceInfo.FirmwareVersion.ToString())
            {
                return false;
            }

            return CheckNormalUpgradable(device, Version.Of(newVerStr));
        }

        public override async Task<bool> IsNeedUpgrade(Device device)
        {
            // レスポンスが取得できなかった場合
            var firmwareResponse = await this.GetFirmwareResponse(device.Model.ID);
            if (firmwareResponse == null)
            {
                return false;
            }

            // 現在のバージョンと同じならアップグレード対象外
            if (device.DeviceInfo.FirmwareVersion!=null && firmwareResponse.Version == device.DeviceInfo.FirmwareVersion.ToString())
            {
                return false;
            }

            return CheckNormalUpgradable(device, Version.Of(firmwareResponse.Version));
        }


        /// <summary>
        /// Returns an empty string, not null, when the version is not allowed, the model has no
        /// cached table, the version is null or the table has no entry for it. The version must
        /// match the entry's ToString() form.
        /// </summary>
        public async Task<string> GetFirmwareURL(Device device,string version)
        {
            if (await CanUpgradeVersion(device, version))
            {
                ConcurrentDictionary<string, SystemFirmwareResponseBase> sysFirmwareAll;
                if (responseAllFirmware.TryGetValue(device.Model.ID, out sysFirmwareAll) && sysFirmwareAll != null)
                {
                    SystemFirmwareResponseBase firm;
                    if (version != null && sysFirmwareAll.TryGetValue(version, out firm) && firm != null)
                    {
                        return firm.Url;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same checks and empty-string result as GetFirmwareURL, returning the entry's hash
        /// instead of its URL.
        /// </summary>
        public async Task<string> GetFirmwareHash(Device device, string version)
        {
            if (await CanUpgradeVersion(device, version))
            {
                ConcurrentDictionary<string, SystemFirmwareResponseBase> sysFirmwareAll;
                if (responseAllFirmware.TryGetValue(device.Model.ID, out sysFirmwareAll) && sysFirmwareAll != null)
                {
                    SystemFirmwareResponseBase firm;
                    if (version != null && sysFirmwareAll.TryGetValue(version, out firm) && firm != null)
                    {
                        return firm.Hash;
                    }
                }
            }
            return "";
        }


        protected override async Task<SystemFirmwareResponseBase> GetFirmwareResponse(string modelId)
        {
            // One semaphore per model serializes fetches for that model, so concurrent callers
            // wait and then read the cache rather than all fetching.
            var sem = DLLockers.GetOrAdd(modelId, new SemaphoreSlim(1, 1));
            await sem.WaitAsync();
            try
            {
                // A cached null counts as present, so a model with no list or no default is not
                // fetched again.
                if (!Responses.ContainsKey(modelId))
                {
                    // モデルに対応するFirmware情報を一覧で取得
                    var response = await GetService().GetSystemFirmwareResponseAll(modelId, Scope.Agency);
                    if (response != null && response.Count >= 1)
                    {
                        // Defaultレスポンスを対象とする
                        bool success = false;
                        var itemList = new ConcurrentDictionary<string, SystemFirmwareResponseBase>();
                        foreach (var item in response.List)
                        {
                            // TryAdd keeps the first entry when two share a version string.
                            itemList.TryAdd(item.Version.ToString(), item);
                            if (item.IsDefault)
                            {
                                {
                                    success = true;
                                    // TryAdd keeps the first default entry if the list marks more
                                    // than one.
                                    Responses.TryAdd(modelId, item);
                                }
                            }
                        }
                        if (!success)
                        {
                            Responses.TryAdd(modelId, null);
                        }
                        // TryAdd leaves an existing table for this model in place.
                        responseAllFirmware.TryAdd(modelId, itemList);
                    }
                    else
                    {
                        // レスポンスがない場合
                        Responses.TryAdd(modelId, null);
                    }
                }
            }
            catch (System.Exception)
            {
                // A list cut short is not kept, so the next call fetches it again.
                Responses.TryRemove(modelId, out _);
                throw;
            }
            finally
            {
                sem.Release();
            }
            // Returns null when there was no list, or when the list had no default.
            if (Responses.ContainsKey(modelId))
            {
                return Responses[modelId];
            }
            return null;
        }




    }
}
