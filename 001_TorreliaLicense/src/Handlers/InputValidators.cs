using Torrelia.License.Models;
using System;
using System.Net.Mail;

namespace Torrelia.License.Handlers
{
    internal static class InputValidators
    {
        internal static bool ValidUserInfo(this UserInfo userInfo)
        {
            if (userInfo == null)
                return false;

            return IsValidID(userInfo.Id) && IsValidEmail(userInfo.Email);
        }

        /// <summary>
        /// Malformed input makes the parse throw, which counts as invalid. Comparing Address with
        /// the input also rejects display-name forms and surrounding spaces.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nine digits with a check digit. Digits are weighted 1,2,1,2,…, two-digit products are
        /// reduced by 9, and the sum must be a multiple of 10: "123456782" sums to 40 and passes. A
        /// non-digit makes the ID invalid.
        /// </summary>
        private static bool IsValidID(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                if (id.Length != 9)
                {
                    return false;
                }

                int sum = 0, incNum;
                for (int i = 0; i < 9; i++)
                {
                    if (!Int32.TryParse(id[i].ToString(), out incNum))
                        return false;

                    incNum *= i % 2 + 1;

                    if (incNum > 9)
                        incNum -= 9;

                    sum += incNum;
                }
                return (sum % 10 == 0);
            }
            else
            {
                return false;
            }
        }
    }
}
