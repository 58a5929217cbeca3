/*
 * Drives PdfServicesDebenu directly: loading and rendering a page, finding a field on a page whose
 * size differs from the selected page, refusing bytes that are not a PDF, and the refused library
 * start-up. Each test that loads a document releases it with RemoveDocument in a finally block, so
 * a failed assertion does not leave it loaded for the next test in the shared collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace RealEstatePOS.Tests.Pdf
{
    /// <summary>
    /// The PDF engine through PdfServicesDebenu, behind the library's check: what the Pdf2Img
    /// tests do not reach (rendering, refusals).
    /// </summary>
    [Collection("pdf library")]
    public class PdfServicesDebenuTests
    {
        private readonly PdfServicesDebenu _pdf = TestPdfs.Services();
        private readonly byte[] _contract = TestPdfs.Contract();

        [Fact]
        public void Loads_and_renders_a_document()
        {
            Assert.True(_pdf.LoadPdf(_contract));
            try
            {
                Assert.Equal(2, _pdf.PageCount());
                byte[] jpeg = _pdf.RenderPage(1, 72);
                // JPEG data starts with the bytes FF D8.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                var bitmap = SkiaSharp.SKBitmap.Decode(jpeg);
                // At 72 dpi the rendered width equals the A4 width of 595 points, within one
                // pixel.
                Assert.Equal(595, bitmap.Width, 1.0);
            }
            finally
            {
                _pdf.RemoveDocument();
            }
        }

        [Fact]
        public void A_field_is_found_by_the_size_of_its_own_page_whichever_page_is_selected()
        {
            using (var ms = new MemoryStream())
            {
                var document = new Document(PageSize.A4);
                var writer = PdfWriter.GetInstance(document, ms);
                document.Open();
                document.Add(new Paragraph("one"));
                // The second page is A5 and holds the field, so its size differs from page 1.
                document.SetPageSize(PageSize.A5);
                document.NewPage();
                document.Add(new Paragraph("two"));
                writer.AddAnnotation(new TextField(writer, new Rectangle(100, 300, 250, 330), "city").GetTextField());
                document.Close();
                Assert.True(_pdf.LoadPdf(ms.ToArray()));
            }
            try
            {
                var city = _pdf.GetTextFieldData().Single();
                // Selecting page 1, which has another size, must not stop DoesFieldExist from
                // finding the field on page 2.
                _pdf.PageWidth(1);
                Assert.True(_pdf.DoesFieldExist(city));
            }
            finally
            {
                _pdf.RemoveDocument();
            }
        }

        [Fact]
        public void A_file_that_is_not_a_PDF_is_refused()
        {
            Assert.Throws<TorreliaException>(() => _pdf.LoadPdf(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void The_library_licence_refuses_so_a_real_start_loads_no_library()
        {
            var initialize = typeof(PdfServicesDebenu).GetMethod("InitializeLibrary", BindingFlags.NonPublic | BindingFlags.Static);

            // Called by reflection because it is private; the test expects null, meaning no
            // library was loaded.
            Assert.Null(initialize.Invoke(null, null));
        }
    }
}
