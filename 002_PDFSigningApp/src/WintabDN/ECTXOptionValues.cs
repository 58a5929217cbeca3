/*
 * Option bits 1, 2, 4, 8, then 16384 and 32768, each a single bit.
 */
namespace WintabDN
{
    internal enum ECTXOptionValues
    {
        CXO_SYSTEM = 1,
        CXO_PEN = 2,
        CXO_MESSAGES = 4,
        CXO_CSRMESSAGES = 8,
        CXO_MGNINSIDE = 16384,
        CXO_MARGIN = 32768
    }
}
