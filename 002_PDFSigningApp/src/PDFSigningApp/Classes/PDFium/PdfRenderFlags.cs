/*
 * Combinable render bits; each member is a separate bit, so Annotations | ForPrinting is 0x801 and
 * None means no bits.
 */
using System;

namespace PDFSigningApp.Classes.PDFium
{
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0x00,
        Annotations = 0x01,
        LcdText = 0x02,
        NoNativeText = 0x04,
        Grayscale = 0x08,
        LimitImageCacheSize = 0x200,
        ForceHalftone = 0x400,
        ForPrinting = 0x800,
        Transparent = 0x1000,
        CorrectFromDpi = 0x2000,
    }
}
