/*
 * Maps a vendor to a new instance of its DeviceServiceBase subclass, creating a fresh service on
 * every call.
 */
using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Services
{
    public class DeviceServiceFactory
    {
        public static DeviceServiceBase Factory(DeviceVendor vendor)
        {
            // axis, vivotek, canon, ipro
            switch (vendor)
            {
                case DeviceVendor.AXIS:
                    return new AxisDeviceService();
                case DeviceVendor.CANON:
                    return new CanonDeviceService();
                case DeviceVendor.VIVOTEK:
                    return new VivotekDeviceService();
                case DeviceVendor.IPRO:
                    return new IProDeviceService();
                // Unlisted vendors give null, so callers must check the result before use.
                default:
                    return null;
            }
        }
    }
}
