/*
 * Rotations valued 0 to 3; the value times 90 gives the named angle, e.g. Rotate270 is 3.
 */
namespace PDFSigningApp.Classes.PDFium
{
    public enum PdfRotation
    {
        Rotate0,
        Rotate90,
        Rotate180,
        Rotate270,
    }
}
