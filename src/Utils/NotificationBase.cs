using System.ComponentModel;

namespace JalveRen.Utils
{
    /// <summary>
    /// Base of view models: raises PropertyChanged.
    /// </summary>
    public class NotificationBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
