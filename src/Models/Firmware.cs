/*
 * Data contracts for a paged firmware listing. Count, Total and Offset describe the page, and List
 * holds entries with a version, download URL, hash, ID and default flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class SystemFirmwareResponse
    {
        [DataMember(Name = "count")]
        public int Count { get; set; }

        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "list")]
        public SystemFirmwareResponseBase[] List { get; set; }

        [DataMember(Name = "offset")]
        public int Offset { get; set; }
    }

    [DataContract]
    public class SystemFirmwareResponseBase
    {
        /// <summary>
        /// Builds an entry with every field set at once. No parameterless constructor is declared,
        /// so code creating entries must supply all five values.
        /// </summary>
        public SystemFirmwareResponseBase(bool isDefault, string url, string version, string hash, int id)
        {
            IsDefault = isDefault;
            Url = url;
            Version = version;
            Hash = hash;
            FirmwareId = id;
        }

        [DataMember(Name = "is_default")]
        public bool IsDefault { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "hash")]
        public string Hash { get; set; }

        [DataMember(Name = "firmwareid")]
        public int FirmwareId { get; set; }
    }

}
