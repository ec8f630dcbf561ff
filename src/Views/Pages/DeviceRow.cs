using JalveRen.Models;
using JalveRen.Utils;

namespace JalveRen.Views.Pages
{
    /// <summary>
    /// One camera of the device list: the device and the text of its last state.
    /// </summary>
    public class DeviceRow : NotificationBase
    {
        public Device Device { get; }

        private string stateText;

        public string StateText
        {
            get
            {
                return stateText;
            }
            set
            {
                stateText = value;
                RaisePropertyChanged(nameof(StateText));
                // The services change the device in place; this makes every column read it again.
                RaisePropertyChanged(nameof(Device));
            }
        }

        public DeviceRow(Device device, string stateText)
        {
            Device = device;
            this.stateText = stateText;
        }
    }
}
