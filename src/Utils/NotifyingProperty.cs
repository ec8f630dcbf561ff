/*
 * Holds one value and raises PropertyChanged for Value only when a set brings a value that the
 * type's default equality comparer finds unequal to the current one.
 */
using System.Collections.Generic;

namespace JalveRen.Utils
{
    /// <summary>
    /// A value that notifies bindings to its Value when it changes.
    /// </summary>
    public class NotifyingProperty<T> : NotificationBase
    {
        private T _value;

        public NotifyingProperty(T initialValue)
        {
            _value = initialValue;
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Setting an equal value, such as null again, raises nothing, so bindings are not
                // refreshed.
                if (!EqualityComparer<T>.Default.Equals(_value, value))
                {
                    _value = value;
                    RaisePropertyChanged(nameof(Value));
                }
            }
        }
    }
}
