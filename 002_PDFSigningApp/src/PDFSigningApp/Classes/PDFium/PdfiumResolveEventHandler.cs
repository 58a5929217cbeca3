/*
 * Delegate with the usual sender and event-args shape, for events carrying PdfiumResolveEventArgs.
 */
namespace PDFSigningApp.Classes.PDFium
{
    public delegate void PdfiumResolveEventHandler(object sender, PdfiumResolveEventArgs e);
}
