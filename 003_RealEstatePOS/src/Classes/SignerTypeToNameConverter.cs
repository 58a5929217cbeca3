/*
 * Shows a signer type as its Hebrew role name for buyer, seller or lawyer. UNKNOWN, null or any
 * other value shows an empty string, and ConvertBack passes the value through unchanged.
 */
using RealEstatePOS.Models;
using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Data;

namespace RealEstatePOS.Classes
{
    public class SignerTypeToNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Constants.SignerType st)
            switch (st)
            {
                case Constants.SignerType.BUYER: return "קונה";
                case Constants.SignerType.SELLER: return "מוכר";
                case Constants.SignerType.LAWYER: return "עורך דין";
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
