/*
 * Data contracts for a paged installer list; each Installer reuses EvvoniaUser's number and mail
 * address without adding members.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class InstallerListResponse
    {
        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "offset")]
        public int Offset { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        /// <summary>
        /// The page entries, exposed as Users although the wire name is list.
        /// </summary>
        [DataMember(Name = "list")]
        public Installer[] Users { get; set; }
    }

    [DataContract]
    public class Installer : EvvoniaUser
    {

    }

}
