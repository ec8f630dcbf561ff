/*
 * Turns a bool binding value into 可 for true or 不可 for false, and does not support converting
 * back.
 */
using System;
using System.Windows.Data;

namespace JalveRen.Views.Converters
{
    public class PossibleBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes this cast throw instead of giving a label.
            if (!(bool)value)
                return "不可";
            else
                return "可";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
