/*
 * Six text alignment modes numbered 0 to 5 in declaration order; LeftAligned is 0.
 */
namespace PDFSigningApp.Classes.PdfScan
{
    enum DebenuTextAlign
    {
        LeftAligned,
        CenterAligned,
        RightAligned,
        Justified,
        ForceJustified,
        LastLineJustified
    };
}
