/*
 * Wraps the array of models carried under the data member name list.
 */
namespace JalveRen.Models
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ModelListResponse
    {
        [DataMember(Name = "list")]
        public Model[] Models
        {
            get;
            set;
        }
    }
}
