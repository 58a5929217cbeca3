/*
 * Exercises the IPdf2Img service and WFController's static helpers on small test PDFs: finding
 * fields, placeholders, comments and text, writing values and images, signing, rotating and
 * converting pages. Positions read from a file come in 96-dpi pixels of the page images, with page
 * numbers shifted by the file's offset in the ScanResult, while positions passed in for writing
 * are in PDF points. Rendered pages are checked at 72 dpi, where one pixel is one point. The class
 * shares an xUnit collection with the other PDF tests, so they never run in parallel with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BitMiracle.LibTiff.Classic;
using iTextSharp.text.pdf;
using PDFSigningApp;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;
using PDFSigningApp.Primitives;
using Xunit;

namespace RealEstatePOS.Tests.Pdf
{
    /// <summary>
    /// The IPdf2Img service and the WFController helpers, behind the library's check.
    /// </summary>
    [Collection("pdf library")]
    public class Pdf2ImgTests
    {
        private readonly IPdf2Img _service;
        /// <summary>
        /// Fresh bytes for each test; the assertions below rely on its two pages and its fields
        /// agree, name and seller.
        /// </summary>
        private readonly byte[] _contract = TestPdfs.Contract();

        public Pdf2ImgTests()
        {
            // Called before the service is built; the instance it returns is not kept here.
            TestPdfs.Services();
            _service = new Pdf2Img();
        }

        /// <summary>
        /// A scan result with the file's page offset; made without its image lists, which are WPF
        /// types that do not load here.
        /// </summary>
        private static ScanResult Scan(string docId, int offset)
        {
            // Skips ScanResult's constructor, so only FileRefOffsets is set and every other field
            // keeps its default.
            var scan = (ScanResult)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(ScanResult));
            scan.FileRefOffsets = new Dictionary<string, int> { [docId] = offset };
            return scan;
        }

        [Fact]
        public void Placeholders_become_signature_fields_named_by_the_callback_and_text_values_are_set()
        {
            // The second placeholder has spaces inside its markers and the third follows Hebrew
            // text; the pattern allows up to three characters around one to ten digits, so all
            // three are found.
            var pdf = TestPdfs.Lines("Buyer ##123456782## signs", "Seller ## 987654321 ## signs", "חתימת הקונה ##111111118##");
            List<string> found = null;

            // The callback gets each placeholder named by its captured digits and renames it; the
            // fields are created under the names it returns.
            var result = WFController.SSetPDFSignaturesFromPlaceholders(pdf, new[] { "##.{0,3}?([0-9]{1,10}).{0,3}##" }, new[] { "##" }, new[] { "##" }, positions =>
            {
                found = positions.Select(p => p.Name).ToList();
                positions.ForEach(p => p.Name = "signer_" + p.Name);
                return positions;
            });

            Assert.Equal(new[] { "123456782", "987654321", "111111118" }, found);
            Assert.Equal(new[] { "signer_123456782", "signer_987654321", "signer_111111118" }, WFController.SGetSignatureFieldNames(result, false));
            var seller = new PdfReader(result).AcroFields.GetFieldPositions("signer_987654321");
            // Positions are page, left, bottom, right and top in points, so the second line's
            // field is on page 2, near the top of the page.
            Assert.Equal(2, (int)seller[0]);
            Assert.InRange(seller[1], 105, 115);
            Assert.InRange(seller[2], 765, 775);
            Assert.InRange(seller[4], 775, 790);

            // A value written into the contract's name field reads back unchanged.
            Assert.True(WFController.SSetTextFieldValues(_contract, new[] { "name" }, new[] { "Noa" }, out byte[] filled));
            Assert.True(_service.GetTextFieldValues(filled, new List<string> { "name" }, out string[] values));
            Assert.Equal(new[] { "Noa" }, values);
        }

        [Fact]
        public void An_unknown_field_name_and_a_PDF_without_placeholders_change_nothing()
        {
            // An unknown field makes the call return false and hands back the very same array, not
            // a copy.
            Assert.False(WFController.SSetTextFieldValues(_contract, new[] { "nobody" }, new[] { "x" }, out byte[] unchanged));
            Assert.Same(_contract, unchanged);
            Assert.False(_service.GetTextFieldValues(_contract, new List<string> { "nobody" }, out _));

            var plain = TestPdfs.Lines("No placeholder here");
            List<FieldPositionBase> handed = null;
            // With no patterns and no placeholders the callback still runs, with an empty list,
            // and the input array comes back as it was.
            Assert.Same(plain, WFController.SSetPDFSignaturesFromPlaceholders(plain, null, null, null, p => handed = p));
            Assert.Empty(handed);
        }

        [Fact]
        public void Fields_are_placed_in_pixels_of_the_page_images_after_the_file_offset()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, _contract);
            var file = new FileRef2Path("doc", path);
            // Offset 3 shifts page 1 of this file to page 4 of the scan.
            var scan = Scan("doc", 3);

            var signature = Assert.Single(_service.GetSignatureFields(file, scan));
            var text = Assert.Single(_service.GetTextFields(file, scan));
            var checkbox = Assert.Single(Assert.Single(_service.GetCheckBoxFields(file, scan)).Fields);
            File.Delete(path);

            // Points at 72 per inch become pixels at 96: 72 points gives 96 pixels, and an edge
            // 480 points up an 842-point page becomes (842-480)*96/72, about 482.7 pixels down,
            // since image rows count from the top.
            double scale = 96 / 72.0;
            Assert.Equal(("seller", 4), (signature.Name, signature.Page));
            Assert.Equal(595 * scale, signature.PicWidth, 1);
            Assert.Equal(72 * scale, signature.X1, 1);
            Assert.Equal((842 - 480) * scale, signature.Y1, 1);
            Assert.Equal(200 * scale, signature.Width, 1);
            Assert.Equal(("name", "Dana", 4), (text.Name, text.Text, text.Page));
            Assert.Equal(("agree", true, "Yes"), (checkbox.Name, checkbox.IsChecked, checkbox.Subname));
        }

        [Fact]
        public void Field_values_and_checkbox_states_are_written()
        {
            var text = new TextFieldPosition { Name = "name", Text = "Noa", Page = 1 };
            // The checkbox is written as unchecked, so the form reads Off for agree.
            var box = new CheckBoxGroup { Name = "agree", Fields = { new CheckBoxFieldPosition { Name = "agree", Subname = "Yes", IsChecked = false } } };

            Assert.True(_service.SetFieldValues(_contract, 0, new List<TextFieldPosition> { text }, new List<CheckBoxGroup> { box }, out byte[] filled));

            var form = new PdfReader(filled).AcroFields;
            Assert.Equal(("Noa", "Off"), (form.GetField("name"), form.GetField("agree")));
        }

        [Fact]
        public void A_signed_PDF_verifies_with_the_certificate_and_a_new_field_lands_where_it_was_placed_on_a_turned_page()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Dana Lawyer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                // Exported to PFX and loaded again, so the certificate passed to signing carries
                // its private key as a loaded key pair.
                certificate = new X509Certificate2(certificate.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable);

                // The contract's existing seller field is signed with a 20 by 10 PNG, with a zero
                // rectangle and false; the later call passes a rectangle and true, and the field
                // it names is created.
                var signed = _service.SignPDF(_contract, TestPdfs.Png(20, 10), ImageFormat.IFF_PNG, 0, 0, 0, 0, 1, new[] { "seller" }, false, certificate, DigestAlgorithm.SHA256, null);

                var form = new PdfReader(signed).AcroFields;
                Assert.Contains("seller", form.GetSignatureNames());
                var pkcs7 = form.VerifySignature("seller");
                Assert.True(pkcs7.Verify());
                Assert.Equal("Dana Lawyer", PdfPkcs7.GetSubjectFields(pkcs7.SigningCertificate).GetField("CN"));
                // The signature must cover every byte of the file, so nothing was added after
                // signing.
                Assert.True(form.SignatureCoversWholeDocument("seller"));

                var turned = _service.SignPDF(_service.RotatePDF(_contract, 90), null, ImageFormat.IFF_PNG, 100, 50, 150, 60, 1, new[] { "new" }, true, certificate, DigestAlgorithm.SHA256, null);
                // After a 90-degree turn the A4 page is 595 points high, so a box at x 100, y 50
                // from the top, 150 wide and 60 high lands at left 100, bottom 595-50-60 = 485,
                // right 250 and top 545 on page 1.
                Assert.Equal(new float[] { 1, 100, 595 - 50 - 60, 250, 595 - 50 }, new PdfReader(turned).AcroFields.GetFieldPositions("new"));
            }
        }

        [Fact]
        public void A_named_comment_gets_its_image_on_its_own_page()
        {
            var pdf = TestPdfs.Lines("first", "second");
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, pdf);
            // The two-line PDF holds one named comment, found on page 2 with offset 0.
            var comment = Assert.Single(_service.GetComments(new FileRef2Path("doc", path), Scan("doc", 0)));
            File.Delete(path);
            Assert.Equal(("note1", "a note", 2), (comment.Name, comment.Text, comment.Page));

            // SetNamedComments writes the image stream attached to each comment.
            comment.Image = new MemoryStream(TestPdfs.Png(10, 10));
            Assert.True(_service.SetNamedComments(pdf, new List<CommentPosition> { comment }, out byte[] result));

            using (var document = UglyToad.PdfPig.PdfDocument.Open(result))
            {
                Assert.Empty(document.GetPage(1).GetImages());
                var image = Assert.Single(document.GetPage(2).GetImages());
                // The image goes only on the comment's page, with its lower-left corner at 300,
                // 500 points.
                Assert.Equal((300, 500), ((int)image.BoundingBox.Left, (int)image.BoundingBox.Bottom));
            }
        }

        /// <summary>The page rendered at 72 dpi, as shown.</summary>
        private static SkiaSharp.SKBitmap Render(byte[] pdf, int page) => PDFtoImage.Conversion.ToImage(pdf, page - 1, null, new PDFtoImage.RenderOptions { Dpi = 72 });

        /// <summary>
        /// Counts pixels below 200 in red, as a rough measure of how much was drawn.
        /// </summary>
        private static int Inked(byte[] pdf, int page) => Render(pdf, page).Pixels.Count(p => p.Red < 200);

        [Fact]
        public void On_a_turned_page_placeholders_text_images_and_comments_land_where_they_are_shown()
        {
            // The page is turned 90 degrees, so every placement below must follow the shown
            // orientation, not the stored page axes.
            var turned = _service.RotatePDF(TestPdfs.Lines("first", "Buyer ##123456782## signs"), 90);

            var withField = WFController.SSetPDFSignaturesFromPlaceholders(turned, new[] { "##.{0,3}?([0-9]{1,10}).{0,3}##" }, new[] { "##" }, new[] { "##" }, p => p);
            Assert.Equal(new[] { "123456782" }, WFController.SGetSignatureFieldNames(withField, false));
            int inked = Inked(turned, 2);
            // More dark pixels on page 2 show the text was drawn there.
            Assert.True(Inked(_service.AddText2PDF(turned, "hello", 2, 100, 50, 200, 0, 12), 2) > inked);
            var withImage = Render(_service.AddImage2PDF(turned, TestPdfs.Png(10, 10), 2, 100, 200, 50, 40), 2);
            // Both corners of the 50 by 40 box, pixels 100,200 and 149,239, read red 128, so the
            // image fills the box measured from the top-left of the shown page.
            Assert.Equal((128, 128), (withImage.GetPixel(100, 200).Red, withImage.GetPixel(149, 239).Red));

            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, turned);
            var comment = Assert.Single(_service.GetComments(new FileRef2Path("doc", path), Scan("doc", 0)));
            File.Delete(path);
            double scale = 96 / 72.0;
            // Read in 96-dpi pixels of the shown, turned page.
            Assert.Equal((500 * scale, 300 * scale, 540 * scale, 400 * scale), (comment.X1, comment.Y1, comment.X2, comment.Y2));
            comment.Image = new MemoryStream(TestPdfs.Png(10, 10));
            Assert.True(_service.SetNamedComments(turned, new List<CommentPosition> { comment }, out byte[] result));
            // Pixel 520,350 is the middle of the comment's box at 72 dpi, halfway between 500 and
            // 540 and between 300 and 400, and it shows the image.
            Assert.Equal(128, Render(result, 2).GetPixel(520, 350).Red);
        }

        [Fact]
        public void Pages_are_rotated_removed_rendered_to_TIFF_and_merged_and_each_merge_starts_empty()
        {
            Assert.Equal(180, new PdfReader(_service.RotatePDF(_contract, 180)).GetPageRotation(2));
            // One of the contract's two pages remains.
            var reader = new PdfReader(_service.RemovePages(_contract, 2, 1));
            Assert.Equal(1, reader.NumberOfPages);
            // The TIFF holds one directory per PDF page.
            using (var tiff = Tiff.ClientOpen("tiff", "r", new MemoryStream(_service.ConvertPdf2Tiff(_contract)), new TiffStream()))
                Assert.Equal(2, tiff.NumberOfDirectories());
            Assert.Equal(1, new PdfReader(_service.ConvertImage2Pdf(TestPdfs.Png(30, 30))).NumberOfPages);
            // The image adds a third page, and all three form fields survive.
            var withPicture = new PdfReader(_service.AddImagesToPDF(_contract, new List<byte[]> { TestPdfs.Png(30, 30) }));
            Assert.Equal(3, withPicture.NumberOfPages);
            Assert.Equal(new[] { "agree", "name", "seller" }, withPicture.AcroFields.Fields.Keys.OrderBy(k => k));
            // A fresh Services instance merges one two-page document into two pages, so nothing is
            // left over from earlier merges.
            Assert.Equal(2, new PdfReader(TestPdfs.Services().MergeDocuments(new List<byte[]> { _contract })).NumberOfPages);
        }

        [Fact]
        public void Signature_images_are_extracted_and_text_is_placed_and_found()
        {
            var images = _service.ExtractSignatureImages(_contract);
            // The seller field's signature image comes out as a 20 by 10 PNG.
            Assert.Equal(("seller", ImageFormat.IFF_PNG), (images.Single().Item3, images.Single().Item2));
            var picture = SkiaSharp.SKBitmap.Decode(images.Single().Item1);
            Assert.Equal((20, 10), (picture.Width, picture.Height));

            // Mixed Hebrew and Latin text goes at x 100, y 300 on page 2; both words are found
            // there, with hello starting near x 100 and its Y2 between 300 and 320.
            var withText = _service.AddText2PDF(_contract, "שלום hello", 2, 100, 300, 200, 0, 12);
            Assert.Equal(2, Assert.Single(_service.GetTextPosition(withText, "שלום")).Page);
            var hello = Assert.Single(_service.GetTextPosition(withText, "hello"));
            Assert.Equal(2, hello.Page);
            Assert.InRange(hello.X1, 99, 102);
            Assert.InRange(hello.Y2, 300, 320);
        }
    }
}
