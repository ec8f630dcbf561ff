using JalveRen.Models;

namespace JalveRen.Services
{
    public static class AxisSpeaker
    {
        /// <summary>
        /// AXIS audio devices (network speakers, horn speakers, audio bridges) form the C line,
        /// e.g. "AXIS C1310-E"; they are not cameras.
        /// </summary>
        public static bool IsSpeakerModel(Device device)
        {
            return device.ModelName != null && device.ModelName.StartsWith("AXIS C");
        }
    }
}
