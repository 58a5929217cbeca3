using PDFSigningApp.Classes.PdfScan;

namespace PDFSigningApp.Classes.IOC
{
  /// <summary>
  /// The one shared PDF services instance: the library under it keeps a single selected document.
  /// </summary>
  static class DIContainer
  {
    public static IPdfServices PdfServicesInstance { get; } = new PdfServicesDebenu();
  }
}
