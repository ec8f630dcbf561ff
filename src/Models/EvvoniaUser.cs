/*
 * Data contract for a user record holding a user number and a mail address.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class EvvoniaUser
    {
        [DataMember(Name = "user_number")]
        public string Number { get; set; }
        [DataMember(Name = "mail_address")]
        public string MailAddress { get; set; }
    }
}
