/*
 * Message ids in the unbroken run 32752 to 32760, so one range check covers them all.
 */
namespace WintabDN
{
    internal enum EWintabEventMessage
    {
        WT_PACKET = 32752,
        WT_CTXOPEN = 32753,
        WT_CTXCLOSE = 32754,
        WT_CTXUPDATE = 32755,
        WT_CTXOVERLAP = 32756,
        WT_PROXIMITY = 32757,
        WT_INFOCHANGE = 32758,
        WT_CSRCHANGE = 32759,
        WT_PACKETEXT = 32760
    }
}
