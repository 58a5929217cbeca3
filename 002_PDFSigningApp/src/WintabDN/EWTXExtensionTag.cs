/*
 * WTX_TOUCHSTRIP is 6, so the implicit WTX_TOUCHRING and WTX_EXPKEYS2 become 7 and 8.
 */
namespace WintabDN
{
    internal enum EWTXExtensionTag
    {
        WTX_TOUCHSTRIP = 6,
        WTX_TOUCHRING,
        WTX_EXPKEYS2
    }
}
