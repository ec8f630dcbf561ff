/*
 * Turns a bool binding value into 済 for true or 未 for false, and does not support converting back.
 */
using System;
using System.Windows.Data;

namespace JalveRen.Views.Converters
{
    public class CompletedBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes this cast throw instead of giving a label.
            if ((bool)value)
                return "済";
            else
                return "未";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
