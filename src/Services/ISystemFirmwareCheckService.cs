/*
 * Internal asynchronous queries, per device: whether a firmware upgrade is needed, and the
 * recommended firmware's version, URL and hash.
 */
namespace JalveRen.Services
{
    using JalveRen.Models;
    using System.Threading.Tasks;

    internal interface ISystemFirmwareCheckService
    {
        Task<bool> IsNeedUpgrade(Device device);
        Task<string> GetRecommendedFirmwareVersion(Device device);
        Task<string> GetRecommendedFirmwareURL(Device device);
        Task<string> GetRecommendedFirmwareHash(Device device);
    }
}
