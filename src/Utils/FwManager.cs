using System;
using System.Threading.Tasks;
using JalveRen.Models;

namespace JalveRen.Utils
{
    public class FwManager
    {
        private static readonly FwManager instance = new FwManager();

        public static FwManager GetInstance()
        {
            return instance;
        }

        public Task<string> GetFwPath(Device device) => throw new NotImplementedException();
        public Task<string> GetFwPathLH(Device device) => throw new NotImplementedException();
        public Task<string> GetLatestFWVersion(string modelId) => throw new NotImplementedException();
    }
}
