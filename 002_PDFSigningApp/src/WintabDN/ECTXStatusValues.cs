/*
 * Status bits 1, 2 and 4, one bit per member.
 */
namespace WintabDN
{
    internal enum ECTXStatusValues
    {
        CXS_DISABLED = 1,
        CXS_OBSCURED = 2,
        CXS_ONTOP = 4,
    }
}
