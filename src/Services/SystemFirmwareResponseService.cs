/*
 * Decides whether a device needs a firmware upgrade by comparing its reported version with the
 * single recommended release for its product number. That release is fetched once per product and
 * cached process-wide in static dictionaries. A per-product semaphore serializes the first lookup,
 * so concurrent callers wait and then share its result. A lookup that returns no list, or more
 * than one entry, is cached as null, which reads as no upgrade. The three getters return a field
 * of the cached entry when an upgrade is needed and an empty string otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Services
{
    public class SystemFirmwareResponseService: ISystemFirmwareCheckService
    {
        protected static ConcurrentDictionary<string, SemaphoreSlim> DLLockers = 
            new ConcurrentDictionary<string, SemaphoreSlim>();
        
        protected static ConcurrentDictionary<string, SystemFirmwareResponseBase> Responses =
            new ConcurrentDictionary<string, SystemFirmwareResponseBase>();

        private EvvoniaService Service;
        public SystemFirmwareResponseService(EvvoniaService service)
        {
            this.Service = service;
        }

        protected EvvoniaService GetService()
        {
            return this.Service;
        }

        public virtual async Task<bool> IsNeedUpgrade(Device device)
        {
            var firmwareResponse = await GetFirmwareResponse(device.DeviceInfo?.ProductNumber);
            
            // A device with no recorded firmware version needs an upgrade whenever a
            // recommendation exists. Otherwise the versions are compared as strings, so a
            // recommended "1.2.0" against a device version that prints as "1.2" counts as an
            // upgrade.
            return (firmwareResponse != null &&
                    (device.DeviceInfo.FirmwareVersion == null
                     || firmwareResponse.Version != device.DeviceInfo.FirmwareVersion.ToString())
                );
        }

        public async Task<string> GetRecommendedFirmwareVersion(Device device)
        {
            if (await IsNeedUpgrade(device))
            {
                // A true result from IsNeedUpgrade means GetFirmwareResponse has cached a non-null
                // entry for this product, so this indexer finds it.
                return Responses[device.DeviceInfo.ProductNumber].Version;
            }

            return "";
        }

        public async Task<string> GetRecommendedFirmwareURL(Device device)
        {
            if (await IsNeedUpgrade(device))
            {
                return Responses[device.DeviceInfo.ProductNumber].Url;
            }

            return "";
        }

        public async Task<string> GetRecommendedFirmwareHash(Device device)
        {
            if (await IsNeedUpgrade(device))
            {
                return Responses[device.DeviceInfo.ProductNumber].Hash;
            }

            return "";
        }
        
        protected virtual async Task<SystemFirmwareResponseBase> GetFirmwareResponse(string modelId)
        {
            if (modelId == null)
            {
                return null;
            }
            var sem = DLLockers.GetOrAdd(modelId, new SemaphoreSlim(1, 1));
            await sem.WaitAsync();
            try
            {
                // This check runs under the semaphore, so only the first caller per product
                // queries the service. Later callers find the cached entry, a cached null
                // included, and never query again.
                if (!Responses.ContainsKey(modelId))
                {
                    var resp = await this.Service.GetSystemFirmwareResponse(modelId, true,
                        Scope.Agency);
                    //success when response has only one firmware version
                    if (resp != null && resp.Count == 1)
                    {
                        Responses.TryAdd(modelId, resp.List[0]);
                    }
                    else
                    {
                        Responses.TryAdd(modelId,null);
                    }
                  
                }
            }
            catch (Exception)
            {
                // A failed lookup reaches the caller rather than reading as "no upgrade".
                throw;
            }
            finally
            {
                sem.Release();
            }

            if (Responses.ContainsKey(modelId))
            {
                return Responses[modelId];
            }
            else
            {
                return null;
            }

            
        }
    }
}
