/*
 * Gives true for any non-null value and false for null. ConvertBack throws, so this converter only
 * suits one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RestorePhotoLibrary.Converters
{
    class IsNotNullConverter : IValueConverter
    {
        #region Public Methods
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
