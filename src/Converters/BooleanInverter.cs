/*
 * A two-way binding converter that negates a bool in both directions. Any input that is not a
 * bool, including null, gives false instead of an exception.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace RestorePhotoLibrary.Converters
{
    class BooleanInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is bool)) return false;
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is bool)) return false;
            return !(bool)value;
        }
    }
}
