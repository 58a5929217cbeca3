// Stand-in for Debenu Quick PDF Library 11.15 (DebenuPDFLibraryDLL1115.PDFLibrary), a native
// commercial library that cannot be had. It offers exactly the calls the project makes, in the
// library's conventions: one selected document, page and image; 1-based pages; SetOrigin(1) puts
// the origin at the top left; form fields by a flat 1-based index (kids included, parents are
// type 7, widget kids of one field follow the fields as temporary indexes); 1 for success. The
// work is handed on to served packages: iTextSharp.LGPLv2.Core (documents, fields, drawing),
// PdfPig (page text and images), PDFtoImage over PDFium (rendering) and BitMiracle.LibTiff.NET
// (multipage TIFF). Its licence check refuses every key: UnlockKey never unlocks, so Unlocked()
// is always 0. Printing needs a printer, a device: PrintDocument prints nothing and returns 0.
using BitMiracle.LibTiff.Classic;
using iTextSharp.text.pdf;
using PDFtoImage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfRect = iTextSharp.text.Rectangle;

namespace DebenuPDFLibraryDLL1115
{
  public class PDFLibrary
  {
    private class Field
    {
      public PdfDictionary Dict;
      public Field Parent;
      public string Title;
      public int Type;
      public List<int> Kids = new List<int>();
    }

    private class ImageItem
    {
      public byte[] Data;
      public int Type;
      public double Left, Top, Right, Bottom;
    }

    private static readonly PdfName PdfCaption = new PdfName("CA");
    private readonly Dictionary<int, PdfReader> documents = new Dictionary<int, PdfReader>();
    private readonly List<iTextSharp.text.Image> images = new List<iTextSharp.text.Image>();
    private readonly List<string> fonts = new List<string>();
    private readonly Dictionary<string, List<string>> fileLists = new Dictionary<string, List<string>>();
    private readonly Dictionary<int, byte[]> capturedPages = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, List<ImageItem>> imageLists = new Dictionary<int, List<ImageItem>>();
    private int selectedDocument;
    private int nextId = 1;
    private int selectedPage = 1;
    private int selectedImage;
    private int selectedFont;
    private int origin;
    private double textSize = 12;
    private int textAlign;

    /// <summary>
    /// dllFileName is ignored and LibraryLoaded is always true here; the library itself loads its
    /// DLL from that path.
    /// </summary>
    public PDFLibrary(string dllFileName)
    {
      NewDocument();
    }

    public bool LibraryLoaded() => true;

    /// <summary>No key unlocks this stand-in.</summary>
    public int UnlockKey(string licenseKey) => 0;

    public int Unlocked() => 0;

    public int ReleaseLibrary()
    {
      documents.Clear();
      return 1;
    }

    private PdfReader Reader => documents[selectedDocument];

    private int NewDocument()
    {
      documents[nextId] = new PdfReader(Blank(595, 842));
      selectedDocument = nextId;
      selectedPage = 1;
      return nextId++;
    }

    private static byte[] Blank(float width, float height)
    {
      using (var ms = new MemoryStream())
      {
        var document = new iTextSharp.text.Document(new PdfRect(width, height));
        var writer = PdfWriter.GetInstance(document, ms);
        document.Open();
        writer.PageEmpty = false;
        document.Close();
        return ms.ToArray();
      }
    }

    private static byte[] Write(PdfReader reader, Action<PdfStamper> action = null)
    {
      using (var ms = new MemoryStream())
      {
        var stamper = new PdfStamper(reader, ms);
        action?.Invoke(stamper);
        stamper.Close();
        return ms.ToArray();
      }
    }

    /// <summary>Rewrites the selected document, with what action draws.</summary>
    private int Stamp(Action<PdfStamper> action)
    {
      documents[selectedDocument] = new PdfReader(Write(Reader, action));
      return 1;
    }

    private int Load(Func<PdfReader> open)
    {
      try
      {
        documents[nextId] = open();
      }
      catch (Exception)
      {
        return 0;
      }
      selectedDocument = nextId++;
      selectedPage = 1;
      return 1;
    }

    /// <summary>
    /// The password is ignored here, in both load methods, unlike the library, which uses it to
    /// open protected documents.
    /// </summary>
    public int LoadFromString(byte[] source, string password) => Load(() => new PdfReader(source));

    public int LoadFromFile(string fileName, string password) => Load(() => new PdfReader(File.ReadAllBytes(fileName)));

    /// <summary>A stamper uses up its reader, so the document is read anew from what was written.</summary>
    public byte[] SaveToString()
    {
      var bytes = Write(Reader);
      documents[selectedDocument] = new PdfReader(bytes);
      return bytes;
    }

    public int SaveToFile(string fileName)
    {
      File.WriteAllBytes(fileName, SaveToString());
      return 1;
    }

    public int SelectedDocument() => selectedDocument;

    /// <summary>Like the library, keeps a blank document selected when the last one goes.</summary>
    public int RemoveDocument(int documentId)
    {
      if (!documents.Remove(documentId))
        return 0;
      if (documents.Count == 0)
        NewDocument();
      else if (documentId == selectedDocument)
        selectedDocument = documents.Keys.Last();
      return 1;
    }

    public int PageCount() => Reader == null ? 0 : Reader.NumberOfPages;

    public int SelectPage(int pageNumber)
    {
      if (pageNumber < 1 || pageNumber > PageCount())
        return 0;
      selectedPage = pageNumber;
      return 1;
    }

    /// <summary>
    /// Any value other than 1 acts as the bottom-left origin here. The library also has origins 2
    /// and 3, for the right-hand corners.
    /// </summary>
    public int SetOrigin(int newOrigin)
    {
      origin = newOrigin;
      return 1;
    }

    private PdfRect Box(int page) => Reader.GetPageSize(page);

    /// <summary>The page as shown, turned by its /Rotate: the space a stamper draws in.</summary>
    private PdfRect Shown => Reader.GetPageSizeWithRotation(selectedPage);

    /// <summary>The document with its pages unturned, so PdfPig reads them in their own space.</summary>
    private byte[] Unturned()
    {
      var reader = new PdfReader(SaveToString());
      for (int page = 1; page <= reader.NumberOfPages; page++)
        reader.GetPageN(page).Remove(PdfName.Rotate);
      return Write(reader);
    }

    public double PageWidth() => Box(selectedPage).Width;

    public double PageHeight() => Box(selectedPage).Height;

    /// <summary>
    /// boxType is ignored here, and every box type gives the media box; the library returns the
    /// requested page box.
    /// </summary>
    public double GetPageBox(int boxType, int dimension)
    {
      var box = Box(selectedPage);
      switch (dimension)
      {
        case 0: return box.Left;
        case 1: return box.Top;
        case 2: return box.Width;
        default: return box.Height;
      }
    }

    public int PageRotation() => Reader.GetPageRotation(selectedPage);

    /// <summary>Sets the page's rotation (absolute, in degrees).</summary>
    public int RotatePage(int pageRotation)
    {
      Reader.GetPageN(selectedPage).Put(PdfName.Rotate, new PdfNumber(((pageRotation % 360) + 360) % 360));
      return 1;
    }

    public int SetPageDimensions(double newPageWidth, double newPageHeight)
    {
      var page = Reader.GetPageN(selectedPage);
      page.Put(PdfName.Mediabox, new PdfRectangle(0, 0, (float)newPageWidth, (float)newPageHeight));
      page.Remove(PdfName.Cropbox);
      return 1;
    }

    /// <summary>Returns the number of pages left; the last page cannot be deleted.</summary>
    public int DeletePages(int startPage, int pageCount)
    {
      var keep = Enumerable.Range(1, PageCount()).Where(p => p < startPage || p >= startPage + pageCount).ToList();
      if (keep.Count == 0 || keep.Count == PageCount())
        return 0;
      Reader.SelectPages(keep);
      Stamp(null);
      selectedPage = 1;
      return keep.Count;
    }

    public int NewPage()
    {
      if (Reader == null)
        documents[selectedDocument] = new PdfReader(Blank(595, 842));
      else
        Stamp(s => s.InsertPage(PageCount() + 1, new PdfRect(595, 842)));
      selectedPage = PageCount();
      return selectedPage;
    }

    /// <summary>Takes the page out of the document, to be drawn later by DrawCapturedPage.</summary>
    public int CapturePage(int page)
    {
      var single = new PdfReader(SaveToString());
      single.SelectPages(page.ToString(CultureInfo.InvariantCulture));
      int id = capturedPages.Count + 1;
      capturedPages[id] = Write(single);
      if (PageCount() == 1)
        documents[selectedDocument] = null;
      else
        DeletePages(page, 1);
      return id;
    }

    public int DrawCapturedPage(int captureId, double left, double top, double width, double height)
    {
      return Stamp(s =>
      {
        var captured = new PdfReader(capturedPages[captureId]);
        var size = captured.GetPageSize(1);
        var template = s.GetImportedPage(captured, 1);
        s.GetOverContent(selectedPage).AddTemplate(template, (float)(width / size.Width), 0, 0, (float)(height / size.Height), (float)left, (float)Bottom(top, height));
      });
    }

    /// <summary>The bottom of a box whose top is given in the current origin.</summary>
    private double Bottom(double top, double height)
    {
      var box = Shown;
      return origin == 1 ? box.Top - top - height : top - height;
    }

    /// <summary>
    /// Returns success without changing anything here, while the library merges the page's content
    /// streams into one. NormalizePage below is likewise a no-op here, though the library changes
    /// the page.
    /// </summary>
    public int CombineContentStreams() => 1;

    public int NormalizePage(int normalizeOptions) => 1;

    // Fonts and text

    public int AddTrueTypeSubsettedFont(string fontFamily, string subsetChars, int options)
    {
      var names = new[] { fontFamily.Replace(" ", "") + ".ttf", "arialuni.ttf", "arial.ttf", "DejaVuSans.ttf" };
      var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" };
      foreach (var name in names)
        foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
        {
          var file = Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories)
            .FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));
          if (file != null)
          {
            fonts.Add(file);
            return selectedFont = fonts.Count;
          }
        }
      return 0;
    }

    public int SelectFont(int fontId)
    {
      selectedFont = fontId;
      return 1;
    }

    public int SetTextSize(double size)
    {
      textSize = size;
      return 1;
    }

    /// <summary>0 left, 1 centre, 2 right, 3 justified.</summary>
    public int SetTextAlign(int alignment)
    {
      textAlign = alignment;
      return 1;
    }

    /// <summary>Draws the text as given (already in visual order), wrapped to width.</summary>
    public int DrawWrappedText(double left, double top, double width, string text)
    {
      return Stamp(s =>
      {
        var font = new iTextSharp.text.Font(BaseFont.CreateFont(fonts[selectedFont - 1], BaseFont.IDENTITY_H, BaseFont.EMBEDDED), (float)textSize);
        var column = new ColumnText(s.GetOverContent(selectedPage));
        float y = (float)(origin == 1 ? Shown.Top - top : top);
        column.SetSimpleColumn(new iTextSharp.text.Phrase(text, font), (float)left, Shown.Bottom, (float)(left + width), y, (float)textSize * 1.2f, textAlign);
        column.Go();
      });
    }

    // Images

    public int AddImageFromString(byte[] source, int options)
    {
      images.Add(iTextSharp.text.Image.GetInstance(source));
      return selectedImage = images.Count;
    }

    public int SelectImage(int imageId)
    {
      if (imageId < 1 || imageId > images.Count)
        return 0;
      selectedImage = imageId;
      return 1;
    }

    private iTextSharp.text.Image Image => images[selectedImage - 1];

    public int ImageWidth() => (int)Image.Width;

    public int ImageHeight() => (int)Image.Height;

    public int ImageHorizontalResolution() => Image.DpiX;

    public int ImageVerticalResolution() => Image.DpiY;

    public int DrawImage(double left, double top, double width, double height)
    {
      var image = Image;
      return Stamp(s => s.GetOverContent(selectedPage).AddImage(image, (float)width, 0, 0, (float)height, (float)left, (float)Bottom(top, height)));
    }

    /// <summary>Lists the images drawn on the selected page, with their bounds in the origin.</summary>
    public int GetPageImageList(int options)
    {
      var list = new List<ImageItem>();
      var box = Box(selectedPage);
      using (var document = UglyToad.PdfPig.PdfDocument.Open(Unturned()))
      {
        foreach (var image in document.GetPage(selectedPage).GetImages())
        {
          bool png = image.TryGetPng(out byte[] pngBytes);
          var bounds = image.BoundingBox;
          list.Add(new ImageItem
          {
            Data = png ? pngBytes : image.RawBytes.ToArray(),
            Type = png ? 4 : 1,
            Left = bounds.Left - box.Left,
            Right = bounds.Right - box.Left,
            Top = origin == 1 ? box.Top - bounds.Top : bounds.Top - box.Bottom,
            Bottom = origin == 1 ? box.Top - bounds.Bottom : bounds.Bottom - box.Bottom
          });
        }
      }
      imageLists[imageLists.Count + 1] = list;
      return imageLists.Count;
    }

    public int GetImageListCount(int imageListId) => imageLists[imageListId].Count;

    /// <summary>kType (1) gives 1 for JPEG, 4 for PNG; kResource (2) the item's number.</summary>
    public int GetImageListItemIntProperty(int imageListId, int imageIndex, int propertyId)
    {
      return propertyId == 1 ? imageLists[imageListId][imageIndex - 1].Type : imageIndex;
    }

    /// <summary>kLeft 3, kTop 4, kRight 5, kBottom 6.</summary>
    public double GetImageListItemDblProperty(int imageListId, int imageIndex, int propertyId)
    {
      var item = imageLists[imageListId][imageIndex - 1];
      switch (propertyId)
      {
        case 3: return item.Left;
        case 4: return item.Top;
        case 5: return item.Right;
        default: return item.Bottom;
      }
    }

    public int SaveImageListItemDataToFile(int imageListId, int imageIndex, int options, string imageFileName)
    {
      File.WriteAllBytes(imageFileName, imageLists[imageListId][imageIndex - 1].Data);
      return 1;
    }

    // Page text

    /// <summary>
    /// Option 4: one CSV row a word: font name, colour, size, the four corners x1,y1 (bottom
    /// left) to x4,y4 (top left) in the current origin, then the text.
    /// </summary>
    public string GetPageText(int extractOptions)
    {
      var box = Box(selectedPage);
      var csv = new StringBuilder();
      using (var document = UglyToad.PdfPig.PdfDocument.Open(Unturned()))
      {
        foreach (var word in document.GetPage(selectedPage).GetWords())
        {
          var b = word.BoundingBox;
          Func<double, string> y = v => Number(origin == 1 ? box.Top - v : v - box.Bottom);
          string left = Number(b.Left - box.Left), right = Number(b.Right - box.Left);
          var letter = word.Letters.FirstOrDefault();
          csv.Append(Quote(letter?.FontName ?? "")).Append(",\"#000000\",").Append(Number(letter?.PointSize ?? 0)).Append(',')
            .Append(string.Join(",", left, y(b.Bottom), right, y(b.Bottom), right, y(b.Top), left, y(b.Top)))
            .Append(',').Append(Quote(word.Text)).Append("\r\n");
        }
      }
      return csv.ToString();
    }

    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static string Quote(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";

    // Rendering

    /// <summary>Options 1 gives JPEG; any other, PNG.</summary>
    public byte[] RenderPageToString(int dpi, int page, int options)
    {
      using (var ms = new MemoryStream())
      {
        var renderOptions = new RenderOptions { Dpi = dpi, WithAnnotations = true, WithFormFill = true };
        if (options == 1)
          Conversion.SaveJpeg(ms, SaveToString(), page - 1, null, renderOptions);
        else
          Conversion.SavePng(ms, SaveToString(), page - 1, null, renderOptions);
        return ms.ToArray();
      }
    }

    /// <summary>Renders the pages of range ("1-3") into one RGB TIFF.</summary>
    public int RenderAsMultipageTIFFToFile(int dpi, string pageRange, int imageType, int outputOptions, string fileName)
    {
      var bounds = pageRange.Split('-').Select(int.Parse).ToArray();
      var pdf = SaveToString();
      using (var tiff = Tiff.Open(fileName, "w"))
      {
        for (int page = bounds[0]; page <= bounds[bounds.Length - 1]; page++)
        {
          using (var bitmap = Conversion.ToImage(pdf, page - 1, null, new RenderOptions { Dpi = dpi, WithAnnotations = true }))
          {
            tiff.SetField(TiffTag.IMAGEWIDTH, bitmap.Width);
            tiff.SetField(TiffTag.IMAGELENGTH, bitmap.Height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
            tiff.SetField(TiffTag.ROWSPERSTRIP, bitmap.Height);
            tiff.SetField(TiffTag.XRESOLUTION, (double)dpi);
            tiff.SetField(TiffTag.YRESOLUTION, (double)dpi);
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            tiff.SetField(TiffTag.PAGENUMBER, page - bounds[0], bounds[bounds.Length - 1] - bounds[0] + 1);
            var pixels = bitmap.Pixels;
            var row = new byte[bitmap.Width * 3];
            for (int y = 0; y < bitmap.Height; y++)
            {
              for (int x = 0; x < bitmap.Width; x++)
              {
                var color = pixels[y * bitmap.Width + x];
                row[x * 3] = color.Red;
                row[x * 3 + 1] = color.Green;
                row[x * 3 + 2] = color.Blue;
              }
              tiff.WriteScanline(row, y);
            }
            tiff.WriteDirectory();
          }
        }
      }
      return 1;
    }

    // Printing: a device; nothing is printed here.

    public int PrintOptions(int pageScaling, int autoRotateCenter, string title) => 1;

    public int PrintDocument(string printerName, int startPage, int endPage, int options) => 0;

    // File lists and merging

    public int AddToFileList(string listName, string fileName)
    {
      if (!fileLists.TryGetValue(listName, out var list))
        fileLists[listName] = list = new List<string>();
      list.Add(fileName);
      return list.Count;
    }

    public int ClearFileList(string listName)
    {
      fileLists.Remove(listName);
      return 1;
    }

    /// <summary>Merges the list's files in order; returns how many were merged.</summary>
    public int MergeFileList(string listName, string outputFileName)
    {
      int merged = 0;
      using (var output = new FileStream(outputFileName, FileMode.Create))
      {
        // PdfCopyFields keeps each file's form fields.
        var copy = new PdfCopyFields(output);
        foreach (var file in fileLists[listName])
        {
          copy.AddDocument(new PdfReader(File.ReadAllBytes(file)));
          merged++;
        }
        copy.Close();
      }
      return merged;
    }

    // Form fields

    private static int TypeOf(PdfName type, int flags)
    {
      if (PdfName.Tx.Equals(type)) return 1;
      if (PdfName.Sig.Equals(type)) return 6;
      if (PdfName.Ch.Equals(type)) return 5;
      if (!PdfName.Btn.Equals(type)) return 0;
      if ((flags & (1 << 16)) != 0) return 2;
      return (flags & (1 << 15)) != 0 ? 4 : 3;
    }

    private PdfReader fieldsOf;
    private List<Field> fields;
    private int fieldCount;

    /// <summary>
    /// The fields in document order, then the widget kids (temporary indexes); read once for
    /// each state of the selected document.
    /// </summary>
    private List<Field> Fields(out int count)
    {
      if (ReferenceEquals(fieldsOf, Reader))
      {
        count = fieldCount;
        return fields;
      }
      var list = new List<Field>();
      var widgets = new List<Field>();
      var form = Reader.Catalog.GetAsDict(PdfName.Acroform);
      var top = form?.GetAsArray(PdfName.Fields);
      void walk(PdfDictionary dict, Field parent, PdfName inheritedType, int inheritedFlags)
      {
        string title = dict.GetAsString(PdfName.T)?.ToUnicodeString();
        var field = new Field { Dict = dict, Parent = parent, Title = parent == null ? title : title == null ? parent.Title : parent.Title + "." + title };
        var type = dict.GetAsName(PdfName.Ft) ?? inheritedType;
        int flags = dict.GetAsNumber(PdfName.Ff)?.IntValue ?? inheritedFlags;
        list.Add(field);
        var kids = dict.GetAsArray(PdfName.Kids);
        var kidDicts = kids == null ? new List<PdfDictionary>() : Enumerable.Range(0, kids.Size).Select(k => kids.GetAsDict(k)).ToList();
        if (kidDicts.Any(k => k.Contains(PdfName.T)))
        {
          field.Type = 7;
          foreach (var kid in kidDicts)
          {
            field.Kids.Add(list.Count + 1);
            walk(kid, field, type, flags);
          }
          return;
        }
        field.Type = TypeOf(type, flags);
        foreach (var kid in kidDicts)
        {
          widgets.Add(new Field { Dict = kid, Parent = field, Title = field.Title, Type = field.Type });
          field.Kids.Add(-widgets.Count);
        }
      }
      for (int i = 0; top != null && i < top.Size; i++)
        walk(top.GetAsDict(i), null, null, 0);
      count = fieldCount = list.Count;
      foreach (var field in list)
        field.Kids = field.Kids.Select(k => k < 0 ? list.Count - k : k).ToList();
      list.AddRange(widgets);
      fieldsOf = Reader;
      return fields = list;
    }

    private Field FieldAt(int index) => Fields(out _)[index - 1];

    private static PdfObject Inherited(Field field, PdfName key)
    {
      for (; field != null; field = field.Parent)
        if (field.Dict.Contains(key))
          return PdfReader.GetPdfObject(field.Dict.Get(key));
      return null;
    }

    private static PdfDictionary Widget(Field field)
    {
      if (field.Dict.Contains(PdfName.Rect))
        return field.Dict;
      var kids = field.Dict.GetAsArray(PdfName.Kids);
      return kids == null ? null : Enumerable.Range(0, kids.Size).Select(k => kids.GetAsDict(k)).FirstOrDefault(k => k.Contains(PdfName.Rect));
    }

    public int FormFieldCount()
    {
      Fields(out int count);
      return count;
    }

    public int GetFormFieldType(int index) => FieldAt(index).Type;

    public string GetFormFieldTitle(int index) => FieldAt(index).Title ?? "";

    public int GetFormFieldKidCount(int index) => FieldAt(index).Kids.Count;

    public int GetFormFieldKidTempIndex(int index, int kidIndex) => FieldAt(index).Kids[kidIndex - 1];

    /// <summary>Text as text, a name (a checkbox's state) without its slash, a signature as "Signed".</summary>
    public string GetFormFieldValue(int index)
    {
      var value = Inherited(FieldAt(index), PdfName.V);
      if (value is PdfString text) return text.ToUnicodeString();
      if (value is PdfName name) return PdfName.DecodeName(name.ToString());
      return value is PdfDictionary ? "Signed" : "";
    }

    /// <summary>Option 2: the widget's on-state name (a checkbox's export value).</summary>
    public string GetFormFieldSubName(int index, int options)
    {
      var normal = Widget(FieldAt(index))?.GetAsDict(PdfName.Ap)?.GetAsDict(PdfName.N);
      var on = normal?.Keys.FirstOrDefault(k => !PdfName.Off.Equals(k));
      return on == null ? "" : PdfName.DecodeName(on.ToString());
    }

    private int Flags(int index) => (Inherited(FieldAt(index), PdfName.Ff) as PdfNumber)?.IntValue ?? 0;

    public int GetFormFieldReadOnly(int index) => (Flags(index) & 1) != 0 ? 1 : 0;

    public int GetFormFieldRequired(int index) => (Flags(index) & 2) != 0 ? 1 : 0;

    public string GetFormFieldDescription(int index) => FieldAt(index).Dict.GetAsString(PdfName.Tu)?.ToUnicodeString() ?? "";

    public string GetFormFieldCaption(int index) => Widget(FieldAt(index))?.GetAsDict(PdfName.Mk)?.GetAsString(PdfCaption)?.ToUnicodeString() ?? "";

    /// <summary>The page of the field's widget, 0 if it is on none.</summary>
    public int GetFormFieldPage(int index)
    {
      var widget = Widget(FieldAt(index));
      for (int page = 1; widget != null && page <= PageCount(); page++)
        if (AnnotationIndex(page, widget) > 0)
          return page;
      return 0;
    }

    private int AnnotationIndex(int page, PdfDictionary widget)
    {
      var annotations = Reader.GetPageN(page).GetAsArray(PdfName.Annots);
      for (int i = 0; annotations != null && i < annotations.Size; i++)
        if (ReferenceEquals(annotations.GetAsDict(i), widget))
          return i + 1;
      return 0;
    }

    /// <summary>The widget's place in its page's annotations.</summary>
    public int GetFormFieldTabOrderEx(int index, int mode)
    {
      int page = GetFormFieldPage(index);
      return page == 0 ? 0 : AnnotationIndex(page, Widget(FieldAt(index)));
    }

    /// <summary>0 left, 1 top (in the origin), 2 width, 3 height.</summary>
    public double GetFormFieldBound(int index, int edge)
    {
      var widget = Widget(FieldAt(index));
      if (widget == null)
        return 0;
      var rect = PdfReader.GetNormalizedRectangle(widget.GetAsArray(PdfName.Rect));
      int page = Math.Max(1, GetFormFieldPage(index));
      var box = Box(page);
      switch (edge)
      {
        case 0: return rect.Left - box.Left;
        case 1: return origin == 1 ? box.Top - rect.Top : rect.Top - box.Bottom;
        case 2: return rect.Width;
        default: return rect.Height;
      }
    }

    /// <summary>Adds a field of type (1 text, 3 checkbox, 6 signature) on the selected page.</summary>
    public int NewFormField(string title, int fieldType)
    {
      var type = fieldType == 1 ? PdfName.Tx : fieldType == 3 ? PdfName.Btn : fieldType == 6 ? PdfName.Sig : null;
      if (type == null)
        return 0;
      var field = new PdfDictionary(PdfName.Annot);
      field.Put(PdfName.Subtype, PdfName.Widget);
      field.Put(PdfName.Ft, type);
      field.Put(PdfName.T, new PdfString(title, PdfObject.TEXT_UNICODE));
      field.Put(PdfName.Rect, new PdfRectangle(0, 0, 0, 0));
      field.Put(PdfName.F, new PdfNumber(PdfAnnotation.FLAGS_PRINT));
      field.Put(PdfName.P, Reader.GetPageOrigRef(selectedPage));
      var reference = Reader.AddPdfObject(field);
      var page = Reader.GetPageN(selectedPage);
      var annotations = page.GetAsArray(PdfName.Annots);
      if (annotations == null)
        page.Put(PdfName.Annots, annotations = new PdfArray());
      annotations.Add(reference);
      Form().GetAsArray(PdfName.Fields).Add(reference);
      fieldsOf = null;
      return Fields(out _).FindIndex(f => ReferenceEquals(f.Dict, field)) + 1;
    }

    private PdfDictionary Form()
    {
      var form = Reader.Catalog.GetAsDict(PdfName.Acroform);
      if (form == null)
        Reader.Catalog.Put(PdfName.Acroform, form = new PdfDictionary());
      if (form.GetAsArray(PdfName.Fields) == null)
        form.Put(PdfName.Fields, new PdfArray());
      return form;
    }

    public int SetNeedAppearances(int newValue)
    {
      Form().Put(PdfName.Needappearances, newValue != 0 ? PdfBoolean.Pdftrue : PdfBoolean.Pdffalse);
      return 1;
    }

    /// <summary>Left, top (in the origin), width and height, on the field's page.</summary>
    public int SetFormFieldBounds(int index, double left, double top, double width, double height)
    {
      var widget = Widget(FieldAt(index));
      if (widget == null)
        return 0;
      int page = Math.Max(1, GetFormFieldPage(index));
      var box = Box(page);
      double bottom = origin == 1 ? box.Top - top - height : box.Bottom + top - height;
      widget.Put(PdfName.Rect, new PdfRectangle((float)(box.Left + left), (float)bottom, (float)(box.Left + left + width), (float)(bottom + height)));
      return 1;
    }

    public int SetFormFieldRequired(int index, int required)
    {
      var dict = FieldAt(index).Dict;
      int flags = (dict.GetAsNumber(PdfName.Ff)?.IntValue ?? 0) & ~2;
      dict.Put(PdfName.Ff, new PdfNumber(required != 0 ? flags | 2 : flags));
      return 1;
    }

    /// <summary>
    /// Replaces the whole default appearance with Helvetica and black text here, dropping any font
    /// or colour the field had; the library changes only the size.
    /// </summary>
    public int SetFormFieldTextSize(int index, double textSize)
    {
      FieldAt(index).Dict.Put(PdfName.Da, new PdfString($"/Helv {Number(textSize)} Tf 0 g"));
      return 1;
    }

    public int SetFormFieldCaption(int index, string caption)
    {
      var widget = Widget(FieldAt(index));
      var look = widget.GetAsDict(PdfName.Mk);
      if (look == null)
        widget.Put(PdfName.Mk, look = new PdfDictionary());
      look.Put(PdfCaption, new PdfString(caption ?? "", PdfObject.TEXT_UNICODE));
      return 1;
    }

    public int SetFormFieldDescription(int index, string description)
    {
      FieldAt(index).Dict.Put(PdfName.Tu, new PdfString(description ?? "", PdfObject.TEXT_UNICODE));
      return 1;
    }
  }
}
