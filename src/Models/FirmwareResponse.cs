using System.Runtime.Serialization;

namespace JalveRen.Models
{
    /// <summary>
    /// Answer of /api/firmware: the latest client package of a model.
    /// </summary>
    [DataContract]
    public class FirmwareResponse
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Storage path of the package, "{dir}/{version}/{name}".
        /// </summary>
        [DataMember(Name = "file")]
        public string File { get; set; }

        /// <summary>
        /// MD5 of the package, hex.
        /// </summary>
        [DataMember(Name = "hash")]
        public string Hash { get; set; }
    }
}
