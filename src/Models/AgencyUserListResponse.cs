/*
 * Data contract for a user list answer, where the members total, offset, count and list fill the
 * properties.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class AgencyUserListResponse
    {
        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "offset")]
        public int Offset { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        /// <summary>
        /// The "list" member becomes this array of EvvoniaUser.
        /// </summary>
        [DataMember(Name = "list")]
        public EvvoniaUser[] Users { get; set; }
    }
}
