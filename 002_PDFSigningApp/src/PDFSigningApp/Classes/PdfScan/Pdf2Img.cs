/*
 * Turns PDF bytes into page images and back. It renders pages, reads form fields and named
 * comments as pixel positions on those images, and writes field values, stamps, comment images,
 * placeholder fields and signatures into the PDF. Calls to the shared PDF services go through
 * WithDocument or s_lock, because that library holds one loaded document at a time, while
 * iTextSharp work uses its own PdfReader per call. Writing methods take bytes and return new
 * bytes. The instance keeps only the signature backgrounds and the certificate map that
 * SignatureFieldsSetGraphics reads. Scan-result page numbers run across all files, so writers take
 * a pageOffset to map them back to a document's own pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using iTextSharp.text.pdf;
using log4net;
using Org.BouncyCastle.Security;
using PDFSigningApp.Classes.InputStructures;
using PDFSigningApp.Classes.IOC;
using PDFSigningApp.Primitives;
using PdfImage = iTextSharp.text.Image;
using PdfRect = iTextSharp.text.Rectangle;

namespace PDFSigningApp.Classes.PdfScan
{
  /// <summary>
  /// IPdf2Img over the shared PDF services (DIContainer.PdfServicesInstance) for what they offer,
  /// and over iTextSharp for field values, stamps, comments and signing. Field positions are in
  /// pixels of the page images rendered at AppSettingsData.ScanDPI, top-left origin.
  /// </summary>
  class Pdf2Img : IPdf2Img
  {
    private static readonly ILog log = LogManager.GetLogger("Pdf2Img");
    /// <summary>
    /// The shared library keeps one selected document, so every load-use-remove runs under it.
    /// </summary>
    private static readonly object s_lock = new object();

    /// <summary>
    /// Background drawn under any signature whose name has no entry in m_signature2Background.
    /// </summary>
    private Bitmap m_signatureBackground;
    /// <summary>
    /// Per-field backgrounds, looked up by signature name before the default. The map may be null.
    /// </summary>
    private Dictionary<string, Bitmap> m_signature2Background;
    /// <summary>
    /// Maps field name to signing certificate, and the key "*" serves every field that is not
    /// listed. It is never null, because the setter replaces null with an empty map.
    /// </summary>
    private Dictionary<string, X509Certificate2> m_signingCertificateMap = new Dictionary<string, X509Certificate2>();

    public event Action<BitmapImage, int, int> ImageScanned;
    public event Action<int, int> ScanProgress;
    public event Action<int, int, string> SignatureProgress;

    /// <summary>
    /// Every Pdf2Img instance reaches the same container instance, which is why the lock is static.
    /// </summary>
    private static IPdfServices Pdf => DIContainer.PdfServicesInstance;

    /// <summary>
    /// Loads the bytes, runs action, and removes the document even when action throws, so the next
    /// caller finds nothing loaded. Anything that needs the document must be computed inside
    /// action, because the document is gone once this returns.
    /// </summary>
    private static T WithDocument<T>(byte[] pdf, Func<IPdfServices, T> action)
    {
      lock (s_lock)
      {
        Pdf.LoadPdf(pdf);
        try
        {
          return action(Pdf);
        }
        finally
        {
          Pdf.RemoveDocument();
        }
      }
    }

    /// <summary>
    /// Runs action over a stamper that writes to memory. Close must come before ToArray, because
    /// the stamper writes the rest of the file only when it is closed.
    /// </summary>
    private static byte[] Stamp(byte[] pdf, Action<PdfReader, PdfStamper> action)
    {
      var reader = new PdfReader(pdf);
      using (var ms = new MemoryStream())
      {
        // Appended, so the signatures already in the document still verify.
        var stamper = new PdfStamper(reader, ms, '\0', true);
        action(reader, stamper);
        stamper.Close();
        return ms.ToArray();
      }
    }

    public bool IsPdfLibraryLoaded() => Pdf.IsPdfLibraryLoaded();

    /// <summary>
    /// Only a path is made, with a random name in the temp folder. No file is created.
    /// </summary>
    public string GetTempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

    public void SetSignatureBackground(Bitmap image) => m_signatureBackground = image;

    public void SetSignature2Background(Dictionary<string, Bitmap> images) => m_signature2Background = images;

    public void SetSigningCertificate(Dictionary<string, X509Certificate2> signingCertificateMap) => m_signingCertificateMap = signingCertificateMap ?? new Dictionary<string, X509Certificate2>();

    public BitmapImage ImageFromByteArray(byte[] img) => img.ToBitmapImage();

    /// <summary>
    /// Renders at the configured ScanDPI.
    /// </summary>
    public ScanResult CreateImages(byte[] pdf, ScanResult scanResult, bool raiseEvent, bool wpf = true) => CreateImages(pdf, scanResult, raiseEvent, AppSettingsData.ScanDPI, wpf);

    /// <summary>
    /// Renders every page and adds it to the result (WPF images or bitmaps); NPages grows by the
    /// document's page count. ImageScanned gets each image with its page number in the result and
    /// the document's page count, ScanProgress the page and the count.
    /// </summary>
    public ScanResult CreateImages(byte[] pdf, ScanResult scanResult, bool raiseEvent, int scanDPI, bool wpf)
    {
      return WithDocument(pdf, service =>
      {
        // The library numbers pages from 1.
        int pages = service.PageCount();
        for (int page = 1; page <= pages; page++)
        {
          byte[] image = service.RenderPage(page, scanDPI);
          // With wpf false no BitmapImage is made, so ImageScanned receives null for the image.
          BitmapImage bitmapImage = null;
          if (wpf)
            scanResult.ScannedImages.Add(bitmapImage = ImageFromByteArray(image));
          else
            scanResult.ScannedBitmaps.Add(new Bitmap(new MemoryStream(image)));
          if (raiseEvent)
          {
            // With 3 pages already in the result and 2 pages in this document, the events carry
            // pages 4 and 5 with a count of 2.
            ImageScanned?.Invoke(bitmapImage, scanResult.NPages + page, pages);
            ScanProgress?.Invoke(page, pages);
          }
        }
        // NPages grows only after the loop, so the event numbers above are offset by the count
        // from before this document.
        scanResult.NPages += pages;
        return scanResult;
      });
    }

    public bool RotatePage(string file, int page, bool clockwise)
    {
      // Works on a file on disk, but still takes the lock because the library is shared.
      lock (s_lock)
        return Pdf.RotatePage(file, page, clockwise);
    }

    /// <summary>
    /// Positions are divided by their image size, so the library receives fractions of the page. X1
    /// = 300 on a 1200-pixel-wide image becomes 0.25. origin tells the library which corner the
    /// fractions are measured from.
    /// </summary>
    private static byte[] AddFields(byte[] pdfbytes, IEnumerable<FieldPositionBase> positions, int origin, FormFieldType type)
    {
      return WithDocument(pdfbytes, service =>
      {
        foreach (var position in positions)
          service.AddNewField(position.Page, origin, position.Name, position.X1 / position.PicWidth, position.Y1 / position.PicHeight,
            position.Width / position.PicWidth, position.Height / position.PicHeight, true, position.IsRequired, (int)type, 0, position.Caption ?? "", position.Description ?? "");
        return service.Pdf();
      });
    }

    public byte[] EmbedSignatureFields(byte[] pdfbytes, List<SignaturePosition> sigPositions, int origin) => AddFields(pdfbytes, sigPositions, origin, FormFieldType.FORM_FIELD_TYPE_SIGNATURE);

    public byte[] EmbedTextFields(byte[] pdfbytes, List<TextFieldPosition> textFieldPositions, int origin)
    {
      var pdf = AddFields(pdfbytes, textFieldPositions, origin, FormFieldType.FORM_FIELD_TYPE_TEXT);
      // Values are written only after the fields exist. If any name is missing, SetTextFieldValues
      // returns pdf unchanged, so the new fields stay empty.
      SetTextFieldValues(pdf, textFieldPositions.Select(t => t.Name).ToArray(), textFieldPositions.Select(t => t.Text ?? "").ToArray(), out pdf);
      return pdf;
    }

    /// <summary>
    /// The comment's text drawn on a width x height PNG, in its font, size and colour, over
    /// AppSettingsData.CommentDefaultBackground ("r;g;b;a") when set.
    /// </summary>
    public Stream String2BitmapStream(int width, int height, CommentData commentData)
    {
      // The font falls back to the default name when null and to the default size when the size is
      // zero or less, and the colour falls back to black.
      using (var bitmap = new Bitmap(width, height))
      using (var graphics = Graphics.FromImage(bitmap))
      using (var font = new Font(commentData.FontName ?? AppSettingsData.CommentDefaultFont, (float)(commentData.FontSize > 0 ? commentData.FontSize : AppSettingsData.CommentDefaultSize)))
      using (var brush = new SolidBrush(ColorTranslator.FromHtml(commentData.Color ?? "#000000")))
      {
        // Each part goes through int.Parse, so a non-number throws. With four parts "r;g;b;a" the
        // fourth becomes alpha, so "255;255;255;128" is half-transparent white; any other count
        // leaves the background transparent.
        var background = AppSettingsData.CommentDefaultBackground?.Split(';').Select(int.Parse).ToArray();
        graphics.Clear(background?.Length == 4 ? Color.FromArgb(background[3], background[0], background[1], background[2]) : Color.Transparent);
        graphics.DrawString(commentData.Text ?? "", font, brush, new RectangleF(0, 0, width, height));
        // The stream is outside the using blocks, so it outlives the bitmap and the caller owns
        // it. It is rewound so reading starts at the PNG header.
        var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        return ms;
      }
    }

    /// <summary>
    /// Draws each comment's image over the named comment (annotation /NM) of this document;
    /// comments of other documents are passed over.
    /// </summary>
    public bool SetNamedComments(byte[] pdfbytes, List<CommentPosition> comment2image, out byte[] signedBytes)
    {
      // Set first so that a failure leaves the caller with the input bytes.
      signedBytes = pdfbytes;
      try
      {
        signedBytes = Stamp(pdfbytes, (reader, stamper) =>
        {
          foreach (var (page, annotation) in NamedComments(reader))
          {
            // The first comment whose Name equals the annotation's /NM and that has an image is
            // used. Comments without an image are never drawn.
            var comment = comment2image.FirstOrDefault(c => c.Image != null && c.Name == annotation.GetAsString(PdfName.Nm).ToUnicodeString());
            if (comment == null)
              continue;
            var (x1, y1, x2, y2) = Shown(reader, page, annotation);
            // Rewound because the same stream may already have been read by an earlier call.
            comment.Image.Position = 0;
            var image = PdfImage.GetInstance(comment.Image);
            // The image is scaled to the annotation's size. Shown measures from the top, so
            // subtracting y2 from the shown page height gives the bottom edge the stamper needs:
            // on an 842-point page, y2 = 100 puts the image bottom at 742.
            stamper.GetOverContent(page).AddImage(image, (float)(x2 - x1), 0, 0, (float)(y2 - y1), (float)x1, (float)(reader.GetPageSizeWithRotation(page).Height - y2));
          }
        });
        return true;
      }
      catch (Exception ex)
      {
        log.Error(ex);
        return false;
      }
    }

    /// <summary>
    /// The annotation's rectangle in points of the page as shown (turned by /Rotate), from its top
    /// left: the space of the page images and of a stamper's drawing.
    /// </summary>
    private static (double, double, double, double) Shown(PdfReader reader, int page, PdfDictionary annotation)
    {
      // Edges are first made relative to the page box's lower-left corner, so a box that does not
      // start at 0,0 still maps correctly.
      var box = reader.GetPageSize(page);
      var rect = PdfReader.GetNormalizedRectangle(annotation.GetAsArray(PdfName.Rect));
      double l = rect.Left - box.Left, r = rect.Right - box.Left, b = rect.Bottom - box.Bottom, t = rect.Top - box.Bottom;
      // With no rotation, a rectangle whose top is at 750 on an 842-point page starts 92 points
      // down. With /Rotate 90, the distance from the box's bottom becomes the distance from the
      // shown left. For 90 and 270 the shown page swaps width and height.
      switch (reader.GetPageRotation(page))
      {
        case 90: return (b, l, t, r);
        case 180: return (box.Width - r, b, box.Width - l, t);
        case 270: return (box.Height - t, box.Width - r, box.Height - b, box.Width - l);
        default: return (l, box.Height - t, r, box.Height - b);
      }
    }

    private static IEnumerable<(int, PdfDictionary)> NamedComments(PdfReader reader)
    {
      for (int page = 1; page <= reader.NumberOfPages; page++)
      {
        // A page without /Annots gives null, which ends the inner loop at once.
        var annotations = reader.GetPageN(page).GetAsArray(PdfName.Annots);
        for (int i = 0; annotations != null && i < annotations.Size; i++)
        {
          var annotation = annotations.GetAsDict(i);
          // Only FreeText annotations that carry an /NM name are returned.
          if (PdfName.Freetext.Equals(annotation.GetAsName(PdfName.Subtype)) && annotation.Contains(PdfName.Nm))
            yield return (page, annotation);
        }
      }
    }

    public List<string> GetSignatureFieldNames(byte[] pdf, bool unsigned) => WithDocument(pdf, s => s.GetSignatureFieldNames(unsigned)).ToList();

    public List<string> GetTextFieldNames(byte[] pdf) => WithDocument(pdf, s => s.GetTextFieldNames()).ToList();

    /// <summary>
    /// The pixel size of each page image at the scan resolution, rotation included.
    /// </summary>
    private static List<(double, double)> PagePixels(byte[] pdf)
    {
      var reader = new PdfReader(pdf);
      // PDF points are 1/72 inch, so the scale is DPI/72. At 150 DPI a 595 × 842 page becomes
      // about 1239.6 × 1754.2 pixels. The rotated size is used so that turned pages match their
      // rendered images.
      double scale = AppSettingsData.ScanDPI / 72.0;
      return Enumerable.Range(1, reader.NumberOfPages)
        .Select(p => reader.GetPageSizeWithRotation(p))
        .Select(size => (size.Width * scale, size.Height * scale)).ToList();
    }

    /// <summary>
    /// Reads the file's fields and places them in pixels of its page images, with page numbers
    /// counted from the file's offset in the scan result.
    /// </summary>
    private static List<T> Fields<T>(FileRef2Path fileTuple, ScanResult scanResult, Func<IPdfServices, IEnumerable<DebenuFormFieldData>> read, Func<DebenuFormFieldData, T> create) where T : FieldPositionBase
    {
      var pdf = File.ReadAllBytes(fileTuple.FilePath);
      // The offset is the number of pages before this file in the scan result. A DocId missing
      // from FileRefOffsets throws KeyNotFoundException.
      int offset = scanResult.FileRefOffsets[fileTuple.DocId];
      var pixels = PagePixels(pdf);
      // The library returns fractional positions, and the lock is held only while reading them.
      // The pixel mapping runs after the lock is released.
      return WithDocument(pdf, s => read(s).ToList()).Select(data =>
      {
        var (width, height) = pixels[data.Page - 1];
        var field = create(data);
        field.Page = offset + data.Page;
        field.Name = data.Name;
        // With RelLeft 0.1 and RelWidth 0.2 on a 1240-pixel image, X1 is 124 and X2 is 372.
        field.X1 = data.RelLeft * width;
        field.Y1 = data.RelTop * height;
        field.X2 = (data.RelLeft + data.RelWidth) * width;
        field.Y2 = (data.RelTop + data.RelHeight) * height;
        field.PicWidth = width;
        field.PicHeight = height;
        field.IsRequired = data.IsRequired;
        field.Caption = data.Caption;
        field.Description = data.Description;
        field.TabIndex = data.TabIndex;
        return field;
      }).ToList();
    }

    public List<SignaturePosition> GetSignatureFields(FileRef2Path fileTuple, ScanResult scanResult) => Fields(fileTuple, scanResult, s => s.GetSignatureFieldData(), d => new SignaturePosition());

    public List<TextFieldPosition> GetTextFields(FileRef2Path fileTuple, ScanResult scanResult) => Fields(fileTuple, scanResult, s => s.GetTextFieldData(), d => new TextFieldPosition { Text = d.Text });

    public List<CheckBoxGroup> GetCheckBoxFields(FileRef2Path fileTuple, ScanResult scanResult)
    {
      List<DebenuCheckBoxGroup> groups = null;
      // groups is set inside the read delegate, which runs within WithDocument before Fields
      // returns, so it is filled by the time the grouping below runs. Boxes come back flattened in
      // group order.
      var boxes = Fields(fileTuple, scanResult, s => (groups = s.GetCheckboxFieldData().ToList()).SelectMany(g => g.Fields),
        d => new CheckBoxFieldPosition { IsChecked = d.IsChecked, Subname = d.Subname });
      int next = 0;
      // next grows before Skip reads it, hence the subtraction. Groups of 2 and 3 boxes take boxes
      // 0–1 and then 2–4.
      return groups.Select(g => new CheckBoxGroup { Name = g.Name, Fields = boxes.Skip((next += g.Fields.Count) - g.Fields.Count).Take(g.Fields.Count).ToList() }).ToList();
    }

    /// <summary>
    /// The document's named comments (FreeText annotations with /NM), in pixels of the page
    /// images.
    /// </summary>
    public List<CommentPosition> GetComments(FileRef2Path fileTuple, ScanResult scanResult)
    {
      var pdf = File.ReadAllBytes(fileTuple.FilePath);
      var reader = new PdfReader(pdf);
      var pixels = PagePixels(pdf);
      return NamedComments(reader).Select(c =>
      {
        var (page, annotation) = c;
        var (x1, y1, x2, y2) = Shown(reader, page, annotation);
        var (width, height) = pixels[page - 1];
        // Shown gives points. Dividing the image width by the rotated page width gives the same
        // points-to-pixels factor that PagePixels uses.
        double scale = width / reader.GetPageSizeWithRotation(page).Width;
        return new CommentPosition
        {
          Page = scanResult.FileRefOffsets[fileTuple.DocId] + page,
          Name = annotation.GetAsString(PdfName.Nm).ToUnicodeString(),
          Text = annotation.GetAsString(PdfName.Contents)?.ToUnicodeString(),
          X1 = x1 * scale,
          Y1 = y1 * scale,
          X2 = x2 * scale,
          Y2 = y2 * scale,
          PicWidth = width,
          PicHeight = height
        };
      }).ToList();
    }

    /// <summary>Adds each image as a page at the end.</summary>
    public byte[] AddImagesToPDF(byte[] pdfBytes, List<byte[]> images)
    {
      if (images == null || images.Count == 0)
        return pdfBytes;
      var documents = new List<byte[]> { pdfBytes };
      // Each image is converted under its own lock before the merge takes the lock.
      documents.AddRange(images.Select(ConvertImage2Pdf));
      lock (s_lock)
        return ((IPdfServiceMerge)Pdf).MergeDocuments(documents);
    }

    private X509Certificate2 CertificateFor(string field)
    {
      // The exact field name is tried first, then "*". Null means the field is drawn, not signed.
      return m_signingCertificateMap.TryGetValue(field, out var certificate) || m_signingCertificateMap.TryGetValue("*", out certificate) ? certificate : null;
    }

    /// <summary>
    /// Signs each named field in turn (a detached PKCS#7 with the chain from CryptoBouncy), the
    /// image as its appearance. A new field is placed at pdfX, pdfY (top-left origin, points).
    /// </summary>
    public byte[] SignPDF(byte[] pdf, byte[] img, ImageFormat imageFormat, double pdfX, double pdfY, double pdfW, double pdfH, int page, string[] fieldNames, bool isNewField, X509Certificate2 signingCertificate,
      DigestAlgorithm digestAlgorithm, string biometric, int certificationLevel = 0, bool includeDescription = false)
    {
      // chain[0] is taken as the signer, and its CN names the signature below.
      var chain = CryptoBouncy.GetCertificateChain(DotNetUtilities.FromX509Certificate(signingCertificate), null).ToArray();
      // The certificate must carry an accessible RSA private key, which becomes the key that signs
      // the PKCS#7.
      var key = DotNetUtilities.GetKeyPair(signingCertificate.GetRSAPrivateKey()).Private;
      // Each field gets its own incremental revision, and pdf is replaced by the output. Each
      // later signature therefore covers the ones before it.
      foreach (var fieldName in fieldNames)
      {
        using (var hash = (HashAlgorithm)CryptoConfig.CreateFromName(digestAlgorithm.ToString()))
        {
          // Bytes reserved for the encoded signature, as sized by CryptoBouncy for this
          // certificate and hash.
          int size = CryptoBouncy.GetSigSize(signingCertificate, hash, false, null);
          var reader = new PdfReader(pdf);
          using (var ms = new MemoryStream())
          {
            // '\0' keeps the file's PDF version, and appending leaves earlier signatures valid.
            var stamper = PdfStamper.CreateSignature(reader, ms, '\0', null, true);
            var appearance = stamper.SignatureAppearance;
            // Only the chain and filter are set here. The signing itself is done below with the
            // external PKCS#7.
            appearance.SetCrypto(null, chain, null, PdfSignatureAppearance.SelfSigned);
            appearance.CertificationLevel = certificationLevel;
            // With includeDescription the image sits beside the certificate description. Otherwise
            // the image fills the appearance, and empty Layer2Text removes the default text.
            if (img != null && img.Length > 0 && includeDescription)
            {
              appearance.SignatureGraphic = PdfImage.GetInstance(img);
              appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
            }
            else if (img != null && img.Length > 0)
            {
              appearance.Image = PdfImage.GetInstance(img);
              appearance.Layer2Text = "";
            }
            if (isNewField)
            {
              var pageSize = reader.GetPageSizeWithRotation(page);
              // Converts the top-left y to PDF's bottom-left space. On a page whose Top is 842,
              // pdfY = 100 and pdfH = 50 give a bottom of 692 and a top of 742.
              float bottom = (float)(pageSize.Top - pdfY - pdfH);
              appearance.SetVisibleSignature(new PdfRect((float)pdfX, bottom, (float)(pdfX + pdfW), (float)(bottom + pdfH)), page, fieldName);
            }
            else
              appearance.SetVisibleSignature(fieldName);

            // A detached PKCS#7 dictionary, dated with the appearance's signing time.
            var dictionary = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached)
            {
              Date = new PdfDate(appearance.SignDate),
              Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN")
            };
            appearance.CryptoDictionary = dictionary;
            var exclusions = new System.util.NullValueDictionary<PdfName, int>();
            // /Contents is written as hex inside angle brackets: two digits per byte plus the two
            // brackets. A 8192-byte reservation therefore holds 16386 characters.
            exclusions[PdfName.Contents] = size * 2 + 2;
            // PreClose writes the file with a gap for /Contents. RangeStream is every byte except
            // that gap, and it is what gets hashed.
            appearance.PreClose(exclusions);

            byte[] digest = hash.ComputeHash(appearance.RangeStream);
            // The digest name is changed to the form PdfPkcs7 expects, for example SHA256 to
            // SHA-256.
            var pkcs7 = new PdfPkcs7(key, chain, null, digestAlgorithm.ToString().Replace("SHA", "SHA-"), false);
            var signDate = appearance.SignDate;
            // The authenticated attributes carry the digest and signing time, and they are what
            // the private key signs.
            byte[] attributes = PdfPkcs7.GetAuthenticatedAttributeBytes(digest, signDate, null);
            pkcs7.Update(attributes, 0, attributes.Length);
            byte[] encoded = pkcs7.GetEncodedPkcs7(digest, signDate);
            // The measured length is recorded before the size check, so an oversized signature is
            // still reported to CryptoBouncy even though this call then throws.
            CryptoBouncy.SetSigSize(signingCertificate, hash, false, null, encoded.Length);
            if (encoded.Length > size)
              throw new TorreliaException($"Signature of {encoded.Length} bytes does not fit in {size}");
            // Zero-padded to exactly the reserved size, so the hex string fills the gap left by
            // PreClose.
            var contents = new byte[size];
            Array.Copy(encoded, contents, encoded.Length);
            var update = new PdfDictionary();
            update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
            appearance.Close(update);
            pdf = ms.ToArray();
          }
        }
      }
      return pdf;
    }

    /// <summary>
    /// Puts each signature of this document's pages into its field, over the field's background:
    /// signed with the field's certificate (or the default "*") when there is one, else drawn.
    /// </summary>
    public bool SignatureFieldsSetGraphics(byte[] pdfBytes, int pageOffset, int pageCount, List<SignaturePosition> sigPositions, out byte[] signedBytes)
    {
      signedBytes = pdfBytes;
      try
      {
        // Keeps only signatures with an image on this document's global pages. An offset of 4 with
        // 3 pages selects pages 5–7.
        var signatures = sigPositions.Where(s => s.Page > pageOffset && s.Page <= pageOffset + pageCount && s.BitmapImageSource != null).ToList();
        int done = 0;
        foreach (var signature in signatures)
        {
          // Progress is reported before each signature is applied, counting from 1.
          SignatureProgress?.Invoke(++done, signatures.Count, signature.Name);
          Bitmap background = null;
          // A null map leaves background null, so the default background is used.
          m_signature2Background?.TryGetValue(signature.Name, out background);
          background = background ?? m_signatureBackground;
          // The background is drawn first so the signature image lies on top of it.
          if (background != null)
            signedBytes = AddImage(signedBytes, signature, pageOffset, BitmapPng(background));
          var image = signature.BitmapImageSource.ToBufferPng();
          var certificate = CertificateFor(signature.Name);
          if (certificate == null)
          {
            // Without a certificate the image is drawn only, with no cryptographic signature.
            signedBytes = AddImage(signedBytes, signature, pageOffset, image);
            continue;
          }
          // A field added in the viewer is not in the document yet: it is created where it was placed.
          var reader = new PdfReader(signedBytes);
          int page = signature.Page - pageOffset;
          var size = reader.GetPageSizeWithRotation(page);
          // Pixels become points of the rotated page. Min of each coordinate pair lets the corners
          // come in either order.
          double sx = size.Width / signature.PicWidth, sy = size.Height / signature.PicHeight;
          // A name that is not yet an AcroForm field makes SignPDF create the field at the
          // converted place.
          signedBytes = SignPDF(signedBytes, image, ImageFormat.IFF_PNG, Math.Min(signature.X1, signature.X2) * sx, Math.Min(signature.Y1, signature.Y2) * sy, signature.Width * sx, signature.Height * sy,
            page, new[] { signature.Name }, !reader.AcroFields.Fields.ContainsKey(signature.Name), certificate, DigestAlgorithm.SHA256, signature.BioData);
        }
        return true;
      }
      catch (Exception ex)
      {
        log.Error(ex);
        // Any failure returns the original bytes, which also drops the signatures already applied
        // in this call.
        signedBytes = pdfBytes;
        return false;
      }
    }

    private static byte[] BitmapPng(Bitmap bitmap)
    {
      using (var ms = new MemoryStream())
      {
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
      }
    }

    /// <summary>Draws an image over a field given in pixels of its page image.</summary>
    private static byte[] AddImage(byte[] pdf, FieldPositionBase position, int pageOffset, byte[] image)
    {
      return Stamp(pdf, (reader, stamper) =>
      {
        int page = position.Page - pageOffset;
        var size = reader.GetPageSizeWithRotation(page);
        double sx = size.Width / position.PicWidth, sy = size.Height / position.PicHeight;
        // Max(Y1, Y2) is the lower edge in top-left pixels, so subtracting it from the page Top
        // gives the PDF bottom. A 1240-pixel image of a 595-point page gives sx of about 0.48.
        stamper.GetOverContent(page).AddImage(PdfImage.GetInstance(image), (float)(position.Width * sx), 0, 0, (float)(position.Height * sy),
          (float)(size.Left + Math.Min(position.X1, position.X2) * sx), (float)(size.Top - Math.Max(position.Y1, position.Y2) * sy));
      });
    }

    /// <summary>
    /// Writes the text fields' values and the checkboxes' states (a box's export value when
    /// checked, else Off) into the fields of this document that carry those names.
    /// </summary>
    public bool SetFieldValues(byte[] pdfBytes, int pageOffset, List<TextFieldPosition> textPositions, List<CheckBoxGroup> checkBoxGroups, out byte[] filledPdfBytes)
    {
      filledPdfBytes = pdfBytes;
      try
      {
        filledPdfBytes = Stamp(pdfBytes, (reader, stamper) =>
        {
          var form = stamper.AcroFields;
          // Names not in the form are skipped without failing, unlike SetTextFieldValues.
          foreach (var text in textPositions.Where(t => form.Fields.ContainsKey(t.Name)))
            form.SetField(text.Name, text.Text ?? "");
          foreach (var group in checkBoxGroups.Where(g => form.Fields.ContainsKey(g.Name)))
            form.SetField(group.Name, group.Fields.FirstOrDefault(f => f.IsChecked)?.Subname ?? "Off");
        });
        return true;
      }
      catch (Exception ex)
      {
        log.Error(ex);
        return false;
      }
    }

    /// <summary>Draws each stamp of this document's pages at its place.</summary>
    public bool SetAnnotationStamps(byte[] pdfBytes, int pageOffset, int pageCount, Dictionary<FieldPositionBase, System.Windows.Controls.Image> stampAnnotations, out byte[] resultPdf)
    {
      resultPdf = pdfBytes;
      try
      {
        // Stamps whose Image has no BitmapSource are skipped. Each stamp is drawn in its own
        // incremental pass.
        foreach (var stamp in stampAnnotations.Where(s => s.Key.Page > pageOffset && s.Key.Page <= pageOffset + pageCount && s.Value?.Source is BitmapSource))
          resultPdf = AddImage(resultPdf, stamp.Key, pageOffset, ((BitmapSource)stamp.Value.Source).ToBufferPng());
        return true;
      }
      catch (Exception ex)
      {
        log.Error(ex);
        resultPdf = pdfBytes;
        return false;
      }
    }

    /// <summary>
    /// The page text that matches the pattern, words joined from one that starts with a prefix to
    /// one that ends with a suffix; the pattern's groups give the name, the required flag and the
    /// size. Positions are points from the top left.
    /// </summary>
    public List<PlaceHolderData> GetPlaceHolderPositions(PlaceHolderSearchInput searchInput)
    {
      List<PlaceHolderMatchInfo> words;
      lock (s_lock)
        words = ((IPdfServicesSearch)Pdf).GetPlaceHolderPositions(searchInput);
      var prefixes = searchInput.SearchPrefixes ?? new List<string>();
      var suffixes = searchInput.SearchSuffixes ?? new List<string>();
      var regex = new Regex(searchInput.Pattern);
      var result = new List<PlaceHolderData>();
      for (int i = 0; i < words.Count; i++)
      {
        int last = i;
        string text = words[i].Text;
        // A word starting with a prefix takes in the following words on the same page until the
        // text ends with a suffix and is longer than it, up to 8 more words. With prefix "{{" and
        // suffix "}}", the words "{{sig", "_1" and "}}" become "{{sig_1}}".
        if (prefixes.Any(p => text.StartsWith(p)))
          while (!suffixes.Any(s => text.Length > s.Length && text.EndsWith(s)) && last + 1 < words.Count && last - i < 8 && words[last + 1].Page == words[i].Page)
            text += words[++last].Text;
        // Words without a prefix are tested alone.
        var match = regex.Match(text);
        if (!match.Success)
          continue;
        var joined = words.Skip(i).Take(last - i + 1).ToList();
        // The name is the whole match when the name group is unset. A missing required group
        // counts as required, since only "0" means not required, and a size that is not a number
        // becomes 0.
        result.Add(new PlaceHolderData
        {
          Name = Group(match, searchInput.NameGroup) ?? match.Value,
          IsRequired = Group(match, searchInput.IsRequiredGroup) != "0",
          Width = int.TryParse(Group(match, searchInput.WidthGroup), out int width) ? width : 0,
          Height = int.TryParse(Group(match, searchInput.HeightGroup), out int height) ? height : 0,
          Page = words[i].Page,
          X1 = joined.Min(w => Math.Min(w.Left, w.Right)),
          Y1 = joined.Min(w => Math.Min(w.Top, w.Bottom)),
          X2 = joined.Max(w => Math.Max(w.Left, w.Right)),
          Y2 = joined.Max(w => Math.Max(w.Top, w.Bottom))
        });
        // The joined words are skipped so they cannot start another match. After a failed match,
        // the next word is tried.
        i = last;
      }
      return result;
    }

    /// <summary>
    /// Group numbers of zero or less give null, so the whole match never comes back through this.
    /// </summary>
    private static string Group(Match match, int group) => group > 0 && match.Groups[group].Success ? match.Groups[group].Value : null;

    /// <summary>
    /// Turns the placeholders into required signature fields (of the placeholder's box, or the
    /// size its groups give) named by the keyword's first group; the callback sees the new
    /// positions (none too), and may rename or drop them, before they are written. Without
    /// positions the PDF comes back as it was.
    /// </summary>
    public byte[] SetPDFFieldsFromPlaceholders(byte[] pdfbytes, string[] customKeywords = null, string[] customPrefixes = null, string[] customSuffixes = null, Func<List<FieldPositionBase>, List<FieldPositionBase>> newPositionsCallback = null)
    {
      var positions = new List<FieldPositionBase>();
      // Used only for page sizes. Placeholders are in points, so dividing by the page size in
      // points gives AddFields its fractions.
      var pages = new PdfReader(pdfbytes);
      // Each keyword is a regex searched over the whole document. Text matched by two keywords
      // yields two positions.
      foreach (var keyword in customKeywords ?? AppSettingsData.PlaceholderKeywords.ToArray())
      {
        var placeholders = GetPlaceHolderPositions(new PlaceHolderSearchInput
        {
          Pdf = pdfbytes,
          Pattern = keyword,
          SearchPrefixes = customPrefixes ?? AppSettingsData.PlaceholderPrefixes.ToArray(),
          SearchSuffixes = customSuffixes ?? AppSettingsData.PlaceholderSuffixes.ToArray(),
          NameGroup = 1,
          Origin = DebenuOriginTypes.ORIGIN_TOP_LEFT
        });
        // A width or height taken from the pattern replaces the placeholder's own box size.
        positions.AddRange(placeholders.Select(p => new FieldPositionBase
        {
          Name = p.Name,
          Page = p.Page,
          X1 = p.X1,
          Y1 = p.Y1,
          X2 = p.Width > 0 ? p.X1 + p.Width : p.X2,
          Y2 = p.Height > 0 ? p.Y1 + p.Height : p.Y2,
          PicWidth = pages.GetPageSize(p.Page).Width,
          PicHeight = pages.GetPageSize(p.Page).Height,
          IsRequired = p.IsRequired,
          IsNew = true
        }));
      }
      if (newPositionsCallback != null)
        positions = newPositionsCallback(positions);
      // With nothing to add, the same array returns without touching the library.
      if (positions.Count == 0)
        return pdfbytes;
      return AddFields(pdfbytes, positions, (int)DebenuOriginTypes.ORIGIN_TOP_LEFT, FormFieldType.FORM_FIELD_TYPE_SIGNATURE);
    }

    public byte[] ConvertPdf2Tiff(byte[] pdf) => WithDocument(pdf, s => s.Pdf2Tiff());

    public byte[] ConvertImage2Pdf(byte[] image)
    {
      lock (s_lock)
      {
        // Image2Pdf leaves a document in the library, which finally removes even on failure.
        try
        {
          return Pdf.Image2Pdf(image);
        }
        finally
        {
          Pdf.RemoveDocument();
        }
      }
    }

    public byte[] RotatePDF(byte[] pdf, int angle)
    {
      lock (s_lock)
        return Pdf.RotatePDF(pdf, angle);
    }

    /// <summary>
    /// When no page is deleted, the input comes back unchanged.
    /// </summary>
    public byte[] RemovePages(byte[] pdf, int startPage, int pageCount) => WithDocument(pdf, s => s.DeletePages(startPage, pageCount) > 0 ? s.Pdf() : pdf);

    /// <summary>False when a field is not in the document.</summary>
    public bool GetTextFieldValues(byte[] pdf, List<string> fields, out string[] values)
    {
      // values holds one entry per requested name, in order, even when the method returns false.
      var form = new PdfReader(pdf).AcroFields;
      values = fields.Select(f => form.GetField(f)).ToArray();
      return fields.All(f => form.Fields.ContainsKey(f));
    }

    /// <summary>False, and the PDF as it was, when a field is not in the document.</summary>
    public bool SetTextFieldValues(byte[] pdf, string[] fields, string[] values, out byte[] resPdf)
    {
      resPdf = pdf;
      var missing = false;
      // All fields are tried. If any SetField fails, the stamped bytes are dropped, so the result
      // is all or nothing. values must be at least as long as fields.
      var filled = Stamp(pdf, (reader, stamper) =>
      {
        for (int i = 0; i < fields.Length; i++)
          missing |= !stamper.AcroFields.SetField(fields[i], values[i] ?? "");
      });
      if (missing)
        return false;
      resPdf = filled;
      return true;
    }

    public List<Tuple<byte[], ImageFormat, string>> ExtractSignatureImages(byte[] pdf)
    {
      return WithDocument(pdf, s => s.GetSignatureImages())
        .Select(i => Tuple.Create(i.ImageBytes, (ImageFormat)i.ImageFormat, i.SignatureName)).ToList();
    }

    /// <summary>Where the text is found: points from the top left, the page's size as Pic.</summary>
    public List<FieldPositionBase> GetTextPosition(byte[] pdf, string search)
    {
      List<PlaceHolderMatchInfo> words;
      lock (s_lock)
        words = ((IPdfServicesSearch)Pdf).GetPlaceHolderPositions(new PlaceHolderSearchInput { Pdf = pdf, Origin = DebenuOriginTypes.ORIGIN_TOP_LEFT });
      // A plain substring test on each word, so text split across words is not found.
      return words.Where(w => w.Text.Contains(search)).Select(w => new FieldPositionBase
      {
        Name = w.Text,
        Page = w.Page,
        X1 = w.Left,
        Y1 = w.Top,
        X2 = w.Right,
        Y2 = w.Bottom,
        PicWidth = w.PageWidth,
        PicHeight = w.PageHeight
      }).ToList();
    }

    /// <summary>The image at left, top (points from the top left), width x height.</summary>
    public byte[] AddImage2PDF(byte[] pdf, byte[] image, int page, double left, double top, double width, double height)
    {
      return Stamp(pdf, (reader, stamper) =>
      {
        var size = reader.GetPageSizeWithRotation(page);
        // A top of 100 and height of 50 on a page whose Top is 842 place the image bottom at 692.
        stamper.GetOverContent(page).AddImage(PdfImage.GetInstance(image), (float)width, 0, 0, (float)height, (float)(size.Left + left), (float)(size.Top - top - height));
      });
    }

    public byte[] AddText2PDF(byte[] pdf, string text, int page, double left, double top, double width, int alignment, double size)
    {
      // If the library reports failure, the input comes back.
      return WithDocument(pdf, s => s.AddText(page, text, size, alignment, left, top, width) ? s.Pdf() : pdf);
    }

    public bool PrintDocument(byte[] pdf, string printerName) => WithDocument(pdf, s => s.PrintDocument(printerName));

    public byte[] SetSignatureFieldAtPosition(byte[] pdfbytes, int page, double left, double top, double width, double height, string fieldName, bool required)
    {
      // Returns the input bytes when the library reports that the field was not added.
      return WithDocument(pdfbytes, s => s.AddNewField(page, (int)DebenuOriginTypes.ORIGIN_TOP_LEFT, fieldName, left, top, width, height, false, required,
        (int)FormFieldType.FORM_FIELD_TYPE_SIGNATURE, 0) ? s.Pdf() : pdfbytes);
    }

    public void FreeLibrary()
    {
      // Taken under the lock so the library cannot be freed while another call has a document
      // loaded.
      lock (s_lock)
        Pdf.FreeLibrary();
    }
  }
}
