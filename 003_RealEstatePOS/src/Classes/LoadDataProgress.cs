/*
 * A Progress<int> that also carries a Max and a CurrentValue set by callers.
 */
using System;

namespace RealEstatePOS.Classes
{
    public class LoadDataProgress : Progress<int>
    {
        public int Max { get; set; }

        public int CurrentValue { get; set; }
    }
}
