/*
 * Converts between a signer type and a radio button's checked state. The parameter is the button's
 * signer-type number, parsed as an integer, and Convert checks the value's number against it.
 */
using RealEstatePOS.Models;
using System;
using System.Globalization;
using System.Windows.Data;

namespace RealEstatePOS.Classes
{
    public class RadioSignerTypeToBoolConverter : IValueConverter
    {        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int v = (int)value;
            if (v == int.Parse(parameter.ToString()))
                return true;
            else
                return false;                
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {         
            // Parameter 1 checked or parameter 0 unchecked gives SELLER. Any other case, such as
            // parameter 0 checked, gives BUYER.
            if(int.Parse($"{parameter}") == 1 && (bool)value)
                return Constants.SignerType.SELLER;
            else if(int.Parse($"{parameter}") == 0 && !(bool)value)
                return Constants.SignerType.SELLER;
            return Constants.SignerType.BUYER;
        }
    }
}
