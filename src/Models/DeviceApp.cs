namespace JalveRen.Models
{
    /// <summary>
    /// An application installed on a camera.
    /// </summary>
    public class DeviceApp
    {
        public string Name { get; set; }
        public string NiceName { get; set; }
        public string Vendor { get; set; }

        /// <summary>
        /// "running" or "stopped" (compare without case).
        /// </summary>
        public string Status { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// The camera's id of the installed application (slot number, install id).
        /// </summary>
        public string Index { get; set; }
    }
}
