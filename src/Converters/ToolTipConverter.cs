/*
 * Picks the tooltip text for the current flaw-fix tool: the stamp text for a StampTool, the brush
 * text for any other FlawFixToolBase, and null for anything else. The checks run in order, so a
 * value matching both types gets the stamp text. ConvertBack throws.
 */
using System;
using System.Windows.Data;
using FTM.Shared;
using RestorePhotoLibrary.ViewModel.FlawFixTools;

namespace RestorePhotoLibrary.Converters
{
    class ToolTipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is StampTool)
            {
                return GlobalStrings.AdjustTheSizeOfStampTool;
            }
            else if (value is FlawFixToolBase)
            {
                return GlobalStrings.AdjustTheSizeOfToolsBrush;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
