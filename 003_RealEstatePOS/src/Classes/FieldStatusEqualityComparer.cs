/*
 * Treats two FieldStatus values as equal when their Name matches.
 */
using System.Collections.Generic;
using PDFSigningApp.Primitives;

namespace RealEstatePOS.Classes
{
    internal class FieldStatusEqualityComparer : IEqualityComparer<FieldStatus>
    {
        #region IEqualityComparer<FieldStatus> Members

        public bool Equals(FieldStatus x, FieldStatus y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(FieldStatus obj)
        {
            // A constant hash puts every item in one bucket and leaves equality to Equals.
            return 0;
        }
        #endregion
    }
}
