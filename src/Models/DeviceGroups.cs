/*
 * Data contracts for a device group list: a response wrapping an array of groups, each with a
 * numeric ID, name and description.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class DeviceGroupListResponse
    {
        [DataMember(Name = "list")]
        public DeviceGroup[] Groups { get; set; }
    }

    [DataContract]
    public class DeviceGroup
    {
        [DataMember(Name = "groupid")]
        public int ID { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

    }

}
