using System.Collections.Generic;
using PDFSigningApp.Classes;

namespace RealEstatePOS.Classes
{
    /// <summary>
    /// Field positions are the same field when their names are.
    /// </summary>
    public class FieldPositionComparer : IEqualityComparer<FieldPositionBase>
    {
        public bool Equals(FieldPositionBase x, FieldPositionBase y) => x?.Name == y?.Name;

        public int GetHashCode(FieldPositionBase obj) => obj.Name?.GetHashCode() ?? 0;
    }
}
