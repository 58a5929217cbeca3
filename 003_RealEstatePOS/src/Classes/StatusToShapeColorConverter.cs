/*
 * Colours a connection-status indicator: Connected and Login show green, and every other
 * WSResponseStatus shows red. The value must be a WSResponseStatus, and ConvertBack is not
 * supported and throws.
 */
using PDFSigningApp.Interfaces;
using RealEstatePOS.Models;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RealEstatePOS.Classes
{
    public class StatusToShapeColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var status = (PDFSigningApp.Interfaces.WSResponseStatus)value;
            switch (status)
            {
                case WSResponseStatus.Connected:
                case WSResponseStatus.Login: return Brushes.Green;
            }
            return Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
