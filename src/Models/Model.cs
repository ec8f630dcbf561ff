/*
 * Data contract for one device model, serialized under modelid, description and vendorid. UNKNOWN
 * is a ready-made fallback for a model that is not found in a list.
 */
namespace JalveRen.Models
{
    using System.Runtime.Serialization;

    [DataContract]
    public class Model
    {
        /// <summary>
        /// Only the field is readonly; its properties stay settable, so a change made through
        /// UNKNOWN is seen by every holder of this one shared instance.
        /// </summary>
        public static readonly Model UNKNOWN = new Model
        {
            ID = "Unknown",
            Description = "This model is not registerd.",
            VendorID = "evvonia",
        };

        [DataMember(Name = "modelid")]
        public string ID
        {
            get;
            set;
        }

        [DataMember(Name = "description")]
        public string Description
        {
            get;
            set;
        }

        [DataMember(Name = "vendorid")]
        public string VendorID
        {
            get;
            set;
        }

        public Model ()
        {
            // do nothing
        }
    }
}
