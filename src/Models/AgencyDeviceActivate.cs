/*
 * Holds a device activation reply, mapped by the DataContract names status, deviceid and
 * device_token; ActivateDevice fills it from the response.
 */
namespace JalveRen.Models
{
    using System.Runtime.Serialization;

    using global::JalveRen.Utils;

    [DataContract]
    public class AgencyDeviceActivate
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "deviceid")]
        public string DeviceID { get; set; }

        [DataMember(Name = "device_token")]
        public string DeviceToken { get; set; }
    }
}
