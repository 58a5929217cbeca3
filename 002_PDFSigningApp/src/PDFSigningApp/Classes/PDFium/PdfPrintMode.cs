/*
 * Two print layout choices; ShrinkToMargin is 0 and therefore the default value.
 */
namespace PDFSigningApp.Classes.PDFium
{
    public enum PdfPrintMode
    {
        ShrinkToMargin,
        CutMargin,
    }
}
