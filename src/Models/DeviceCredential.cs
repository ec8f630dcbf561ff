/*
 * Data contract that pairs a device ID with its device token. They are serialized under the
 * lower-case member names deviceid and device_token.
 */
namespace JalveRen.Models
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DeviceCredential
    {
        [DataMember(Name = "deviceid")]
        public string DeviceID
        {
            get;
            set;
        }

        [DataMember(Name = "device_token")]
        public string DeviceToken
        {
            get;
            set;
        }
    }
}
