/*
 * Plain holder of one Wi-Fi network's SSID and integer signal value, with no serialization
 * attributes.
 */
namespace JalveRen.Models
{

    public class WifiInfo
    {
        public string SSID
        {
            get;
            set;
        }

        public int Signal
        {
            get;
            set;
        }

        public WifiInfo()
        {
            // do nothing
        }
    }
}
