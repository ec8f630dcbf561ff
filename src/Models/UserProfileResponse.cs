/*
 * Data contract for a user profile answer, where only the agency's name is mapped.
 */
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class UserProfileResponse
    {
        [DataMember(Name = "agency")]
        public Agency Agency { get; set; }
    }

    [DataContract]
    public class Agency
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
