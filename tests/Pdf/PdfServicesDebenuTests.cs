using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BitMiracle.LibTiff.Classic;
using iTextSharp.text.pdf;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;
using Xunit;

namespace RealEstatePOS.Tests.Pdf
{
    /// <summary>
    /// The PDF engine (C12's PDF side) through PdfServicesDebenu, behind the library's check.
    /// </summary>
    [Collection("pdf library")]
    public class PdfServicesDebenuTests
    {
        private readonly PdfServicesDebenu _pdf = TestPdfs.Services();
        private readonly byte[] _contract = TestPdfs.Contract();

        [Fact]
        public void Loads_renders_and_reads_the_fields_of_a_document()
        {
            Assert.True(_pdf.LoadPdf(_contract));
            try
            {
                Assert.Equal(2, _pdf.PageCount());
                byte[] jpeg = _pdf.RenderPage(1, 72);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                var bitmap = SkiaSharp.SKBitmap.Decode(jpeg);
                Assert.Equal(595, bitmap.Width, 1.0);

                var signature = Assert.Single(_pdf.GetSignatureFieldData());
                Assert.Equal("seller", signature.Name);
                Assert.Equal(1, signature.Page);
                Assert.Equal(72 / 595.0, signature.RelLeft, 3);
                Assert.Equal((842 - 480) / 842.0, signature.RelTop, 3);
                Assert.Equal(200 / 595.0, signature.RelWidth, 3);

                var text = Assert.Single(_pdf.GetTextFieldData());
                Assert.Equal(("name", "Dana"), (text.Name, text.Text));
                Assert.Equal((842 - 620) / 842.0, text.RelTop, 3);

                var checkbox = Assert.Single(Assert.Single(_pdf.GetCheckboxFieldData()).Fields);
                Assert.Equal(("agree", "Yes", true), (checkbox.Name, checkbox.Subname, checkbox.IsChecked));
                Assert.Equal(new[] { "name" }, _pdf.GetTextFieldNames());
                Assert.True(_pdf.DoesFieldExist(signature));
            }
            finally
            {
                _pdf.RemoveDocument();
            }
        }

        [Fact]
        public void A_new_field_is_saved_where_it_was_placed()
        {
            _pdf.LoadPdf(_contract);
            Assert.True(_pdf.AddNewField(2, 1, "buyer", 0.1, 0.5, 0.3, 0.05, true, true, (int)FormFieldType.FORM_FIELD_TYPE_SIGNATURE, 0, "Buyer", "signs here"));
            byte[] saved = _pdf.Pdf();
            _pdf.RemoveDocument();

            _pdf.LoadPdf(saved);
            var buyer = _pdf.GetSignatureFieldData().Single(f => f.Name == "buyer");
            _pdf.RemoveDocument();
            Assert.Equal((2, true, "Buyer", "signs here"), (buyer.Page, buyer.IsRequired, buyer.Caption, buyer.Description));
            Assert.Equal(0.1, buyer.RelLeft, 3);
            Assert.Equal(0.5, buyer.RelTop, 3);
            Assert.Equal(0.05, buyer.RelHeight, 3);
        }

        [Fact]
        public void Placeholders_are_found_in_Latin_and_Hebrew_text()
        {
            var matches = _pdf.GetPlaceHolderPositions(new PlaceHolderSearchInput { Pdf = _contract, Origin = DebenuOriginTypes.ORIGIN_TOP_LEFT });

            var placeholder = matches.Single(m => m.Text == "SIG_buyer");
            Assert.Equal(1, placeholder.Page);
            Assert.True(placeholder.Left > 72 && placeholder.Right > placeholder.Left);
            Assert.InRange(placeholder.Top, 842 - 785, 842 - 770);
            Assert.Contains(matches, m => m.Page == 1 && m.Text.Contains("הקונה"));
            Assert.Contains(matches, m => m.Page == 2 && m.Text == "two");
        }

        [Fact]
        public void Pages_are_rotated_deleted_and_resized()
        {
            var rotated = new PdfReader(_pdf.RotatePDF(_contract, 90));
            Assert.Equal(new[] { 90, 90 }, new[] { rotated.GetPageRotation(1), rotated.GetPageRotation(2) });

            _pdf.LoadPdf(_contract);
            Assert.Equal(1, _pdf.DeletePages(1, 1));
            Assert.Equal(1, _pdf.PageCount());
            _pdf.RemoveDocument();

            var letter = _pdf.Image2Pdf(TestPdfs.Png(612, 792));
            _pdf.RemoveDocument();
            var a4 = new PdfReader(_pdf.ResizePdfToA4(letter));
            _pdf.RemoveDocument();
            Assert.Equal(1, a4.NumberOfPages);
            Assert.Equal((595, 770), ((int)Math.Round(a4.GetPageSize(1).Width), (int)Math.Round(a4.GetPageSize(1).Height)));
        }

        [Fact]
        public void An_image_becomes_a_page_of_its_size()
        {
            var pdf = new PdfReader(_pdf.Image2Pdf(TestPdfs.Png(144, 72)));
            _pdf.RemoveDocument();

            Assert.Equal(1, pdf.NumberOfPages);
            Assert.Equal(144, pdf.GetPageSize(1).Width, 1.0);
            Assert.Equal(72, pdf.GetPageSize(1).Height, 1.0);
        }

        [Fact]
        public void A_document_becomes_a_multipage_TIFF()
        {
            _pdf.LoadPdf(_contract);
            byte[] tiff = _pdf.Pdf2Tiff();
            _pdf.RemoveDocument();

            using (var image = Tiff.ClientOpen("tiff", "r", new MemoryStream(tiff), new TiffStream()))
                Assert.Equal(2, image.NumberOfDirectories());
        }

        [Fact]
        public void Documents_are_merged_and_the_list_starts_empty_each_time()
        {
            var once = new PdfReader(_pdf.MergeDocuments(new List<byte[]> { _contract, _contract }));
            var again = new PdfReader(_pdf.MergeDocuments(new List<byte[]> { _contract }));

            Assert.Equal(4, once.NumberOfPages);
            Assert.Equal(2, again.NumberOfPages);
        }

        [Fact]
        public void The_picture_inside_a_signature_field_is_extracted()
        {
            _pdf.LoadPdf(_contract);
            var images = _pdf.GetSignatureImages();
            _pdf.RemoveDocument();

            var seller = Assert.Single(images);
            Assert.Equal("seller", seller.SignatureName);
            var bitmap = SkiaSharp.SKBitmap.Decode(seller.ImageBytes);
            Assert.Equal((20, 10), (bitmap.Width, bitmap.Height));
        }

        [Fact]
        public void Hebrew_text_is_drawn_in_visual_order()
        {
            _pdf.LoadPdf(_contract);
            Assert.True(_pdf.AddText(2, "שלום world", 14, 0, 72, 100, 300));
            byte[] pdf = _pdf.Pdf();
            _pdf.RemoveDocument();

            var matches = _pdf.GetPlaceHolderPositions(new PlaceHolderSearchInput { Pdf = pdf, Origin = DebenuOriginTypes.ORIGIN_TOP_LEFT });
            Assert.Contains(matches, m => m.Page == 2 && m.Text == "world");
            Assert.Contains(matches, m => m.Page == 2 && m.Text == "שלום");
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

            Assert.Null(initialize.Invoke(null, null));
        }
    }
}
