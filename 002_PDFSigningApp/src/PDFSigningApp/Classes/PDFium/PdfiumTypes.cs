using System;

namespace PDFSigningApp.Classes.PDFium
{
    // The PdfiumViewer types that IPdfDocument and PdfiumResolveEventHandler name; nothing here
    // implements IPdfDocument, so they carry no members.

    public class PdfBookmarkCollection { }

    public class PdfMatches { }

    public class PdfPrintSettings { }

    public class PdfPageLinks { }

    public class PdfInformation { }

    public struct PdfTextSpan { }

    public struct PdfRectangle { }

    public class PdfiumResolveEventArgs : EventArgs { }
}
