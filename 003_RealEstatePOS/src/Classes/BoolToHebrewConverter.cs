/*
 * WPF value converter that shows a boolean as the Hebrew word for yes or no. The value must be a
 * boxed bool, and converting back yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RealEstatePOS.Classes
{
    public class BoolToHebrewConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? "כן" : "לא";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
