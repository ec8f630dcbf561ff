using System.Threading.Tasks;
using JalveRen.Models;
using JalveRen.Services;

namespace JalveRen.Utils
{
    /// <summary>
    /// Finds the client package for a device's model on the cloud and downloads it from S3.
    /// </summary>
    public class FwManager
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();
        private static readonly FwManager instance = new FwManager();

        public static FwManager GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Local path of the latest released package, checked against its hash; null on failure.
        /// </summary>
        public async Task<string> GetFwPath(Device device)
        {
            var firmware = await EvvoniaService.GetLatestFirmware(device.Model.ID);
            if (firmware == null)
            {
                return null;
            }
            var path = await AwsService.DownloadFirmware(firmware.File);
            if (path == null || !Files.CheckHash(path, firmware.Hash))
            {
                LOGGER.Error("Failed to get client package. model={0}", device.Model.ID);
                return null;
            }
            return path;
        }

        /// <summary>
        /// LocalHybrid: local path of the newest 2.x package of the model's firmware list (the list
        /// carries no hash); null on failure.
        /// </summary>
        public async Task<string> GetFwPathLH(Device device)
        {
            var file = await EvvoniaService.GetLatestFirmwareAwsPathFromList(device.Model.ID, true);
            if (string.IsNullOrEmpty(file))
            {
                LOGGER.Error("No LocalHybrid package. model={0}", device.Model.ID);
                return null;
            }
            return await AwsService.DownloadFirmware(file);
        }

        /// <summary>
        /// Version of the latest released package; null on failure.
        /// </summary>
        public async Task<string> GetLatestFWVersion(string modelId)
        {
            var firmware = await EvvoniaService.GetLatestFirmware(modelId);
            return firmware?.Version;
        }
    }
}
