/*
 * WPF validation rule for a nine-digit ID with a check digit, shared through a lazily created
 * Instance. Null or empty input counts as valid. Input that fails the checksum, or holds a
 * non-digit (Convert throws and the catch handles it), gets an invalid result with the same
 * message.
 */
using log4net;
using System;
using System.Dynamic;
using System.Globalization;
using System.Windows.Controls;

namespace RealEstatePOS.Classes
{
    internal class IDValidationRule : ValidationRule
    {
        private static readonly ILog log = LogManager.GetLogger("IDValidationRule");

        public static IDValidationRule Instance => _instance.Value;

        private static readonly Lazy<IDValidationRule> _instance =
            new Lazy<IDValidationRule>();

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null || $"{value}" == "")
            {
                return ValidationResult.ValidResult;
            }

            try
            {
                string ID = value.ToString();

                // Short input is left-padded with zeros to nine digits, each digit is weighted
                // 1,2,1,2,..., and the digits of each product are added. For example, "18" pads to
                // 000000018 and gives 2 + 8 = 10, a multiple of 10, so it is valid.
                char[] c = ID.PadLeft(9, '0').ToCharArray();
                int[] w = new int[9] { 1, 2, 1, 2, 1, 2, 1, 2, 1 };
                int[] s1 = new int[9];
                int[] s2 = new int[9];

                for (int i = 0; i < 9; i++) s1[i] = Convert.ToInt32(c[i].ToString()) * (w[i]);

                for (int i = 0; i < 9; i++) s2[i] = (s1[i] / 10) + (s1[i] % 10);

                int sum = 0;

                for (int i = 0; i < 9; i++) sum += s2[i];

                if (sum % 10 == 0)
                {
                    return ValidationResult.ValidResult;
                }

                return new ValidationResult(false, "תעודת זהות לא תקינה");
            }
            catch
            {
                return new ValidationResult(false, "תעודת זהות לא תקינה");
            }
        }
    }
}
