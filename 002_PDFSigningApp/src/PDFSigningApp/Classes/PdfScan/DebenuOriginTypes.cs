/*
 * Coordinate origin choices: ORIGIN_BOTTOM_LEFT is 0 and ORIGIN_TOP_LEFT is 1.
 */
namespace PDFSigningApp.Classes.PdfScan
{
    enum DebenuOriginTypes { ORIGIN_BOTTOM_LEFT, ORIGIN_TOP_LEFT };
}
