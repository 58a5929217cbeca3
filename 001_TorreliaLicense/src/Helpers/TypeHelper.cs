/*
 * Tells whether a boxed value is one of eleven built-in numeric types. Char, Boolean, String and
 * DateTime do not count.
 */
using System;

namespace Torrelia.License.Helpers
{
    public static class TypeHelper
    {
        public static bool IsNumericType(this object o)
        {   
            // An enum reports its underlying type code, so an enum value counts as numeric. A null
            // receiver throws NullReferenceException from GetType.
            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                default:
                    return false;
            }
        }
    }
}
