/*
 * Lock options as single bits 1 to 16, combinable with |.
 */
namespace WintabDN
{
    internal enum ECTXLockValues
    {
        CXL_INSIZE = 1,
        CXL_INASPECT = 2,
        CXL_SENSITIVITY = 4,
        CXL_MARGIN = 8,
        CXL_SYSOUT = 16,
    }
}
