/*
 * Data contracts for the result of registering devices in bulk: an overall status, the serials
 * that succeeded (each paired with its assigned device ID) and the serials that failed.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class AgencyDeviceRegisterResponse
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// successful device info array: serial and device ID
        /// </summary>
        [DataMember(Name = "successful_serials")]
        public SuccessfulDevice[] SuccessfulDevices { get; set; }

        /// <summary>
        /// failed device serial array
        /// </summary>
        [DataMember(Name = "failed_serials")]
        public string[] FailedSerials { get; set; }

    }

    [DataContract]
    public class SuccessfulDevice
    {
        [DataMember(Name = "serial")]
        public string Serial { get; set; }

        /// <summary>
        /// The device ID is mapped as a string here, not as a number.
        /// </summary>
        [DataMember(Name = "deviceid")]
        public string DeviceID { get; set; }

    }

}
