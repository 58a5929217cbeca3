/*
 * Icon format choices; TABLET_ICON_FMT_NONE is 0 and the grayscale member 1.
 */
namespace WintabDN
{
    internal enum EWTExtensionIconProperty
    {
        TABLET_ICON_FMT_NONE,
        TABLET_ICON_FMT_4BPP_GRAY
    }
}
