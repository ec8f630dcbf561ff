using System.Runtime.Serialization;

namespace JalveRen.Models
{
    /// <summary>
    /// Answer of /api/firmware (latest firmware of a model); no member of it is read.
    /// </summary>
    [DataContract]
    public class FirmwareResponse
    {
    }
}
