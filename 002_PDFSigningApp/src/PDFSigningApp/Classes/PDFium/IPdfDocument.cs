/*
 * Declares what a loaded PDF document offers the rest of the app: page count, page sizes and
 * bookmarks, rendering onto a Graphics or into a new Image, saving, text search and extraction,
 * printing, link lookup, page deletion and rotation, and conversion between int-based and PDF
 * coordinates. It extends IDisposable, so whoever holds a document is expected to dispose of it
 * when finished.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

namespace PDFSigningApp.Classes.PDFium
{
    public interface IPdfDocument : IDisposable
    {
        int PageCount { get; }

        PdfBookmarkCollection Bookmarks { get; }

        IList<SizeF> PageSizes { get; }

        /// <summary>
        /// Each rendering shape is declared twice, once with a bool forPrinting and once with
        /// PdfRenderFlags; the Graphics forms draw into the given bounds and return nothing, the
        /// others return a new Image.
        /// </summary>
        void Render(int page, Graphics graphics, float dpiX, float dpiY, Rectangle bounds, bool forPrinting);

        void Render(int page, Graphics graphics, float dpiX, float dpiY, Rectangle bounds, PdfRenderFlags flags);

        Image Render(int page, float dpiX, float dpiY, bool forPrinting);

        Image Render(int page, float dpiX, float dpiY, PdfRenderFlags flags);

        Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting);

        Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags);

        Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRotation rotate,
            PdfRenderFlags flags);

        void Save(string path);

        void Save(Stream stream);

        PdfMatches Search(string text, bool matchCase, bool wholeWord);

        PdfMatches Search(string text, bool matchCase, bool wholeWord, int page);

        PdfMatches Search(string text, bool matchCase, bool wholeWord, int startPage, int endPage);

        PrintDocument CreatePrintDocument();

        PrintDocument CreatePrintDocument(PdfPrintMode printMode);

        PrintDocument CreatePrintDocument(PdfPrintSettings settings);

        PdfPageLinks GetPageLinks(int page, Size size);

        void DeletePage(int page);

        void RotatePage(int page, PdfRotation rotation);

        PdfInformation GetInformation();

        String GetPdfText(Int32 page);

        String GetPdfText(PdfTextSpan textSpan);

        IList<PdfRectangle> GetTextBounds(PdfTextSpan textSpan);

        /// <summary>
        /// The To/From pairs swap integer Point and Rectangle for float PointF and RectangleF, so a
        /// round trip through PDF space can lose fractional parts.
        /// </summary>
        PointF PointToPdf(int page, Point point);

        Point PointFromPdf(int page, PointF point);

        RectangleF RectangleToPdf(int page, Rectangle rect);

        Rectangle RectangleFromPdf(int page, RectangleF rect);
    }
}
