/*
 * Data contracts for a firmware list answer: a list of items, each holding firmware files whose
 * only mapped member is the file's storage path.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class FirmwareListResponse
    {
        [DataMember(Name = "list")]
        public FirmwareListItem[] List { get; set; }
    }

    [DataContract]
    public class FirmwareListItem
    {
        [DataMember(Name = "firmwares")]
        public FirmwareFile[] Firmwares { get; set; }
    }

    [DataContract]
    public class FirmwareFile
    {
        /// <summary>
        /// Storage path of the package, "{dir}/{version}/{name}".
        /// </summary>
        [DataMember(Name = "file")]
        public string File { get; set; }
    }
}
