/*
 * The Controller's state and the members that build and edit the on-screen document. Page images
 * are stacked on the pnlViewer canvas. Each field, comment and stamp is a control placed at its
 * page's canvas offset plus its own X1/Y1, with a map from its position object to that control.
 * GetFieldsStatus and Synchronize read only these maps, and ClearAll empties them together. Zoom
 * is a LayoutTransform on pnlViewer, so every stored coordinate stays in unscaled page pixels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.InputStructures;
using PDFSigningApp.Classes.IOC;
using PDFSigningApp.Classes.PdfScan;
using PDFSigningApp.Interfaces;
using PDFSigningApp.Primitives;
using Bitmap = System.Drawing.Bitmap;
using Image = System.Windows.Controls.Image;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace PDFSigningApp
{
  /// <summary>
  /// The Controller's state, its construction and the document members: pages are stacked on
  /// pnlViewer one under the other, each an Image at its pixel size, and fields are placed over
  /// them in the same pixels.
  /// </summary>
  public partial class Controller : UserControl, IController
  {
    /// <summary>
    /// Pixels left of and between pages. The first page sits at top 10, and each later page at the
    /// previous bottom plus 10.
    /// </summary>
    private const double PAGE_GAP = 10;
    /// <summary>
    /// Tag of a stamp not yet placed; SetAllStampAnnotations finds pending stamps by it.
    /// </summary>
    private const string STAMP = "STAMP";

    /// <summary>
    /// One load at a time across all Controllers: the PDF library under them is shared.
    /// </summary>
    private static readonly SemaphoreSlim s_loadLock = new SemaphoreSlim(1, 1);

    private readonly IPdf2Img pdf2ImgService = new Pdf2Img();

    /// <summary>
    /// Keyed by page number. AddImageFromBuffer numbers a new image page one above the highest key.
    /// </summary>
    private readonly Dictionary<int, Image> m_page2pic = new Dictionary<int, Image>();
    private readonly Dictionary<SignaturePosition, Button> m_sig2Button = new Dictionary<SignaturePosition, Button>();
    private readonly Dictionary<TextFieldPosition, Control> m_textField2Button = new Dictionary<TextFieldPosition, Control>();
    private readonly Dictionary<CheckBoxFieldPosition, CheckBox> m_checkBoxField2CheckBox = new Dictionary<CheckBoxFieldPosition, CheckBox>();
    private readonly Dictionary<CheckBoxFieldPosition, CheckBoxGroup> m_checkBoxField2CheckBoxGroup = new Dictionary<CheckBoxFieldPosition, CheckBoxGroup>();
    private readonly Dictionary<CommentPosition, Image> m_comment2image = new Dictionary<CommentPosition, Image>();
    /// <summary>
    /// Placed stamps. They have no position type of their own, so SetStamp adds a plain
    /// FieldPositionBase marked IsNew.
    /// </summary>
    private readonly Dictionary<FieldPositionBase, Image> m_stamp2image = new Dictionary<FieldPositionBase, Image>();
    private readonly Dictionary<string, X509Certificate2> m_signingCertificateMap = new Dictionary<string, X509Certificate2>();
    /// <summary>
    /// Image pages waiting to be added to the PDF. ClearAll empties them with the rest.
    /// </summary>
    private readonly List<byte[]> m_additionalPages = new List<byte[]>();
    /// <summary>
    /// The temporary PDFs behind the view. AddPDFFromBuffer hands all of them plus the new one to
    /// LoadPDF.
    /// </summary>
    private readonly List<FileRef2Path> m_workingFiles = new List<FileRef2Path>();
    private Dictionary<string, int> _fileRefOffsets = new Dictionary<string, int>();
    private Dictionary<string, int> _fileRefPageCount = new Dictionary<string, int>();
    private readonly Dictionary<string, Bitmap> _signature2background = new Dictionary<string, Bitmap>();
    private readonly List<string> _noSignFields = new List<string>();
    private readonly List<string> _noVisitFields = new List<string>();
    private Bitmap _defaultSignatureBackground;

    private IClientDoc m_clientDocWindow;
    private IClientSig m_clientSigWindow;
    private IClientText m_clientTextWindow;
    private IClientCamera m_clientCamera;
    private IClientConnection m_clientConnection;
    private ServerSigWindow m_serverSigWindow;

    private ControlStatus m_controlStatus = ControlStatus.NO_DOC;
    /// <summary>True when the client screen is not brought up by the operator's actions.</summary>
    private bool m_isAltMode;
    private bool m_isReadonlySignature;
    private bool m_isReadonlyTextBox;
    private bool m_isReadonlyCheckBox;
    private bool m_markerMode;
    private bool m_syncScroll = true;
    private bool m_enableEmitScrollEvents = true;
    private Point m_markerCurrentPoint;
    private Polyline m_currentPolyline;
    /// <summary>
    /// 1.0 is actual size. Only ZoomVal changes it, and AddStampAnnotation divides by it.
    /// </summary>
    private double m_scaleRatio = 1.0;
    private double m_currentVerticalOffset;
    /// <summary>
    /// Width of the widest page shown. ClearAll resets it to 0, and it drives FitWidth and the
    /// panel width.
    /// </summary>
    private double m_maxWidth;
    private string m_ip;
    private DateTime m_lastSuccessfullAdbReset = DateTime.MinValue;

    /// <summary>Set from LoadFilesData: the loaded text fields cannot be edited.</summary>
    public bool TextFieldsNotEditable { get; set; }

    public event Action<string, string> OnTextFieldValueChanged;
    public event Action<string, string> OnCheckBoxFieldValueChanged;
    public event Action<bool> OnDocumentLoaded;
    /// <summary>Signing progress while a document is saved: current, total and the field.</summary>
    public event Action<int, int, string> OnProgressChanged;

    /// <summary>
    /// Starts without a tablet: the local client and the local ink window, until Init says
    /// otherwise.
    /// </summary>
    public Controller()
    {
      // The client fields are set before any caller can reach members that use them without a null
      // check.
      InitializeComponent();
      UseLocalClients();
    }

    /// <summary>
    /// Polls every 50 ms with no timeout. After each failed wait, an empty Invoke at Background
    /// priority lets queued higher-priority work, such as page additions, run first.
    /// </summary>
    private void AcquireLock()
    {
      // Another Controller's load is released on this same UI thread, so the thread keeps
      // dispatching while it waits.
      while (!s_loadLock.Wait(50))
        Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    private void ReleaseLock()
    {
      // Releases only while the count is 0, so a second release on an error path cannot push it
      // past its maximum of 1 and throw SemaphoreFullException.
      if (s_loadLock.CurrentCount == 0)
        s_loadLock.Release();
    }

    /// <summary>
    /// Adds a rendered page under the ones already shown, here and on the client. From the scan's
    /// thread it is queued to the UI thread, ahead of the load's continuation, without waiting:
    /// the scan holds the PDF library meanwhile.
    /// </summary>
    private void Pdf2Img_ImageScanned(BitmapImage image, int page, int pages)
    {
      Action add = () =>
      {
        // The new page goes below the lowest one shown. For example, a page at top 10 with height
        // 1100 puts the next at 10 + 1100 + 10 = 1120; with no pages the default 10 is used. Pages
        // are stacked in arrival order, whatever their number.
        double top = m_page2pic.Values.Select(p => Canvas.GetTop(p) + p.Height + PAGE_GAP).DefaultIfEmpty(PAGE_GAP).Max();
        var picture = new Image { Source = image, Width = image.PixelWidth, Height = image.PixelHeight, Stretch = Stretch.Fill };
        pnlViewer.Children.Add(picture);
        Canvas.SetLeft(picture, PAGE_GAP);
        Canvas.SetTop(picture, top);
        // The indexer replaces the map entry if the page number is already present.
        m_page2pic[page] = picture;
        m_maxWidth = Math.Max(m_maxWidth, picture.Width);
        m_clientDocWindow?.AddPagePicture(image, PAGE_GAP, top, false);
      };
      // On the UI thread (for example from AddImageFromBuffer) the page is added at once; from any
      // other thread it is queued.
      if (Dispatcher.CheckAccess())
        add();
      else
        Dispatcher.BeginInvoke(add);
    }

    private void Pdf2Img_ScanProgress(int page, int pages)
    {
      // Shows, for example, the loading text followed by "3/12" for page 3 of 12.
      Dispatcher.BeginInvoke((Action)(() => msgVwr.Text = $"{Properties.Resources.LOADING} {page}/{pages}"));
    }

    private void EditTextCreate(TextFieldPosition textField)
    {
      var textBox = new TextBox
      {
        Width = textField.Width,
        Height = textField.Height,
        Text = textField.Text ?? "",
        Tag = textField,
        TabIndex = textField.TabIndex,
        IsReadOnly = TextFieldsNotEditable,
        Padding = new Thickness(0),
        FontSize = Math.Max(8, textField.Height * 0.6),
        Background = new SolidColorBrush(Color.FromRgb(232, 255, 224))
      };
      // The field's page must already be in m_page2pic, or this throws KeyNotFoundException.
      double left = Canvas.GetLeft(m_page2pic[textField.Page]);
      double top = Canvas.GetTop(m_page2pic[textField.Page]);
      pnlViewer.Children.Add(textBox);
      Canvas.SetLeft(textBox, left + textField.X1);
      Canvas.SetTop(textBox, top + textField.Y1);
      EditTextSetClick(textBox, textField.ID);
      m_textField2Button.Add(textField, textBox);
      // Queued at ContextIdle, so it runs after pending higher-priority work, once the box is on
      // the canvas.
      Dispatcher.BeginInvoke(() => m_clientDocWindow?.AddTextButton(textField.ID, Canvas.GetLeft(textBox), Canvas.GetTop(textBox), textBox.Width, textBox.Height, textField.Text), DispatcherPriority.ContextIdle);
    }

    private byte[] AddImages(byte[] pdf, List<byte[]> images) => pdf2ImgService.AddImagesToPDF(pdf, images);

    /// <summary>Empties the viewer and every field map; the working files stay on disk.</summary>
    private void ClearAll()
    {
      pnlViewer.Children.Clear();
      m_page2pic.Clear();
      m_sig2Button.Clear();
      m_textField2Button.Clear();
      m_checkBoxField2CheckBox.Clear();
      m_checkBoxField2CheckBoxGroup.Clear();
      m_comment2image.Clear();
      m_stamp2image.Clear();
      // Only the list is emptied here; deleting the files is ClearWorkingFiles' job, which is why
      // UnloadPDF calls it before ClearAll.
      m_workingFiles.Clear();
      m_additionalPages.Clear();
      m_maxWidth = 0;
      m_clientDocWindow?.Reset();
    }

    private void ClearWorkingFiles()
    {
      m_workingFiles.ForEach(f => f.FilePath.SafeDelete());
      m_workingFiles.Clear();
    }

    /// <summary>Scroll events go to the client again half a second from now.</summary>
    private void EnableScrollerWithDelay()
    {
      // A new one-shot timer per call; it stops itself on its first tick.
      var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
      timer.Tick += (s, e) =>
      {
        timer.Stop();
        m_enableEmitScrollEvents = true;
      };
      timer.Start();
    }

    public void UnloadPDF()
    {
      ClearWorkingFiles();
      ClearAll();
      m_controlStatus = ControlStatus.NO_DOC;
    }

    /// <summary>The documents with everything set on them, merged into one PDF.</summary>
    public byte[] GetDocument()
    {
      var documents = GetDocuments();
      // No documents gives null and one is returned as it is. Several are merged, which relies on
      // the shared services instance also implementing IPdfServiceMerge.
      if (documents.Count <= 1)
        return documents.FirstOrDefault()?.Bytes;
      return ((IPdfServiceMerge)DIContainer.PdfServicesInstance).MergeDocuments(documents.Select(d => d.Bytes).ToList());
    }

    /// <summary>
    /// Ordered by page number, not by canvas position.
    /// </summary>
    public List<BitmapSource> GetDocumentImages() => m_page2pic.OrderBy(p => p.Key).Select(p => p.Value.Source as BitmapSource).ToList();

    public FieldsStatus GetFieldsStatus()
    {
      var status = new FieldsStatus();
      // A signature counts as set once it has an image; a text field counts as set when its text
      // is not empty.
      status.Fields.AddRange(m_sig2Button.Keys.Select(s => new FieldStatus
      {
        Name = s.Name,
        FieldType = FieldType.SIGNATURE,
        IsRequired = s.IsRequired,
        IsSet = s.BitmapImageSource != null,
        IsVisible = s.IsVisible,
        Description = s.Description,
        Caption = s.Caption,
        Page = s.Page
      }));
      status.Fields.AddRange(m_textField2Button.Keys.Select(t => new FieldStatus
      {
        Name = t.Name,
        FieldType = FieldType.TEXT,
        IsRequired = t.IsRequired,
        IsSet = !string.IsNullOrEmpty(t.Text),
        Value = t.Text,
        IsVisible = t.IsVisible,
        Description = t.Description,
        Caption = t.Caption,
        Page = t.Page
      }));
      // Distinct is needed because every box of a group maps to the same group. Value is the
      // Subname of the first checked box, and Page comes from the first box, or 0 for a group with
      // none.
      status.Fields.AddRange(m_checkBoxField2CheckBoxGroup.Values.Distinct().Select(g => new FieldStatus
      {
        Name = g.Name,
        FieldType = FieldType.CHECKBOX,
        IsSet = g.Fields.Any(f => f.IsChecked),
        Value = g.Fields.FirstOrDefault(f => f.IsChecked)?.Subname,
        IsVisible = true,
        Page = g.Fields.FirstOrDefault()?.Page ?? 0
      }));
      return status;
    }

    /// <summary>Appends a PDF: its pages and fields come after the loaded documents.</summary>
    public void AddPDFFromBuffer(byte[] buffer)
    {
      // On success the lock is still held when this method returns; here it is released only when
      // an exception is caught.
      AcquireLock();
      try
      {
        string file = pdf2ImgService.GetTempFile(".pdf");
        // Placeholders are turned into fields before the bytes reach the temporary file.
        File.WriteAllBytes(file, SetPDFFieldsFromPlaceholders(buffer));
        // The new reference is the count plus one, so with two working files it is "3". The list
        // is a copy, so LoadPDF gets the old files and the new one without m_workingFiles changing
        // here.
        var files = new List<FileRef2Path>(m_workingFiles) { new FileRef2Path((m_workingFiles.Count + 1).ToString(), file) };
        LoadPDF(files);
      }
      catch (Exception ex)
      {
        log.Error(ex);
        ReleaseLock();
      }
    }

    /// <summary>Appends an image as a page; it is added to the document when it is saved.</summary>
    public void AddImageFromBuffer(byte[] buffer)
    {
      // Pages 1 to 3 give the image page number 4; on an empty view it is page 1.
      m_additionalPages.Add(buffer);
      Pdf2Img_ImageScanned(buffer.ToBitmapImage(), m_page2pic.Keys.DefaultIfEmpty(0).Max() + 1, 1);
      Invalidate();
    }

    public void AddImageDialog()
    {
      using (var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff", Multiselect = true })
      {
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return;
        foreach (var file in dialog.FileNames)
          AddImageFromBuffer(File.ReadAllBytes(file));
      }
    }

    /// <summary>Shows one image as the document.</summary>
    public void SetSingleImage(byte[] img)
    {
      LoadPDF(pdf2ImgService.ConvertImage2Pdf(img));
    }

    public byte[] AddImage2PDF(byte[] pdf, byte[] image, int page, double left, double top, double width, double height) => pdf2ImgService.AddImage2PDF(pdf, image, page, left, top, width, height);

    public byte[] AddText2PDF(byte[] pdf, string text, int page, double left, double top, double width, int alignment, double size) => pdf2ImgService.AddText2PDF(pdf, text, page, left, top, width, alignment, size);

    public FieldPositionBase[] GetTextPositions(byte[] pdf, string search) => pdf2ImgService.GetTextPosition(pdf, search).ToArray();

    /// <summary>
    /// Draws the text of the named comment (CommentData as JSON) over its place; it goes into the
    /// document when it is saved. False for an unknown comment.
    /// </summary>
    public bool SetCommentText(string serializedCommentData)
    {
      try
      {
        // Malformed JSON throws, and the catch returns false.
        var data = JsonConvert.DeserializeObject<CommentData>(serializedCommentData);
        var comment = m_comment2image.Keys.FirstOrDefault(c => c.Name == data?.Name);
        if (comment == null)
          return false;
        comment.Text = data.Text;
        // The text image is at least 1×1 px, so a 0.4 px wide comment still gets a 1 px image.
        comment.Image = pdf2ImgService.String2BitmapStream((int)Math.Max(1, comment.Width), (int)Math.Max(1, comment.Height), data);
        var image = m_comment2image[comment];
        // A comment can map to no image until its first text is set; the image is then created
        // over the comment's place on its page.
        if (image == null)
        {
          image = new Image { Width = comment.Width, Height = comment.Height, IsHitTestVisible = false };
          pnlViewer.Children.Add(image);
          Canvas.SetLeft(image, Canvas.GetLeft(m_page2pic[comment.Page]) + comment.X1);
          Canvas.SetTop(image, Canvas.GetTop(m_page2pic[comment.Page]) + comment.Y1);
          m_comment2image[comment] = image;
        }
        image.Source = comment.Image.ToBitmapImage();
        // Rewound after decoding, so the stream can be read again from the start.
        comment.Image.Position = 0;
        return true;
      }
      catch (Exception ex)
      {
        log.Error(ex);
        return false;
      }
    }

    /// <summary>The names of the document's comments, as a JSON array.</summary>
    public string GetAllCommentNames() => JsonConvert.SerializeObject(m_comment2image.Keys.Select(c => c.Name));

    /// <summary>
    /// Puts a stamp on the viewer to be moved and sized, then placed with its OK button (or all at
    /// once with SetAllStampAnnotations).
    /// </summary>
    public void AddStampAnnotation(byte[] imageBuffer)
    {
      var image = imageBuffer.ToBitmapImage();
      var stamp = new ContentControl
      {
        Tag = STAMP,
        Width = image.PixelWidth,
        Height = image.PixelHeight,
        MinWidth = 20,
        MinHeight = 20,
        Content = new Image { Source = image, Stretch = Stretch.Uniform, IsHitTestVisible = false },
        Template = (ControlTemplate)FindResource("DesignerItemTemplate")
      };
      // Scroll offsets are in zoomed pixels, so they are divided by the scale to get canvas units,
      // plus 20. For example, offset 300 at zoom 1.5 gives 200 + 20 = 220.
      Canvas.SetLeft(stamp, scrollVwr.HorizontalOffset / m_scaleRatio + 2 * PAGE_GAP);
      Canvas.SetTop(stamp, scrollVwr.VerticalOffset / m_scaleRatio + 2 * PAGE_GAP);
      pnlViewer.Children.Add(stamp);
      // The template's OK and Cancel buttons exist only once the control has loaded, so their
      // handlers are attached there.
      stamp.Loaded += (sender, e) =>
      {
        ((Button)stamp.Template.FindName("OK", stamp)).Click += (o, a) => SetStamp(stamp);
        ((Button)stamp.Template.FindName("Cancel", stamp)).Click += (o, a) => pnlViewer.Children.Remove(stamp);
      };
    }

    public void SetAllStampAnnotations()
    {
      // Copied with ToList because SetStamp removes stamps from Children during the loop.
      foreach (var stamp in pnlViewer.Children.OfType<ContentControl>().Where(c => STAMP.Equals(c.Tag)).ToList())
        SetStamp(stamp);
    }

    /// <summary>Fixes a stamp on the page under it; a stamp over no page stays where it is.</summary>
    private void SetStamp(ContentControl stamp)
    {
      double left = Canvas.GetLeft(stamp), top = Canvas.GetTop(stamp);
      // Takes the first page in the map whose rectangle overlaps the stamp. The stamp's position
      // is then stored relative to that page, even where it runs past the page's edge.
      var page = m_page2pic.FirstOrDefault(p => new Rect(Canvas.GetLeft(p.Value), Canvas.GetTop(p.Value), p.Value.Width, p.Value.Height).IntersectsWith(new Rect(left, top, stamp.Width, stamp.Height)));
      if (page.Value == null)
        return;
      var picture = page.Value;
      // For a page at (10, 1120) and a stamp at (60, 1200), X1 is 50 and Y1 is 80.
      var position = new FieldPositionBase
      {
        Page = page.Key,
        X1 = left - Canvas.GetLeft(picture),
        Y1 = top - Canvas.GetTop(picture),
        X2 = left - Canvas.GetLeft(picture) + stamp.Width,
        Y2 = top - Canvas.GetTop(picture) + stamp.Height,
        PicWidth = picture.Width,
        PicHeight = picture.Height,
        IsNew = true
      };
      var source = (BitmapSource)((Image)stamp.Content).Source;
      var image = new Image { Source = source, Width = stamp.Width, Height = stamp.Height, Stretch = Stretch.Uniform };
      // The plain Image that replaces the stamp has no STAMP tag, so SetAllStampAnnotations does
      // not place it twice.
      pnlViewer.Children.Remove(stamp);
      pnlViewer.Children.Add(image);
      Canvas.SetLeft(image, left);
      Canvas.SetTop(image, top);
      m_stamp2image.Add(position, image);
      m_clientDocWindow?.AddStampAnnotation(position.ID, left, top, stamp.Width, stamp.Height, source);
    }

    public void SetMarkerMode(bool enabled)
    {
      m_markerMode = enabled;
    }

    public void ClearMarker()
    {
      // Removes every Polyline on the canvas, copied first so the collection can change during the
      // loop.
      foreach (var line in pnlViewer.Children.OfType<Polyline>().ToList())
        pnlViewer.Children.Remove(line);
      m_clientDocWindow?.ClearMarker();
    }

    /// <summary>Prints the document; unless silent, a printer not named is chosen in a dialog.</summary>
    public bool PrintDocument(bool silent, string printerName)
    {
      // When silent, the printer name is passed on as given, even if it is empty.
      if (!silent && string.IsNullOrEmpty(printerName))
      {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
          return false;
        printerName = dialog.PrintQueue.FullName;
      }
      return pdf2ImgService.PrintDocument(GetDocument(), printerName);
    }

    public void Zoom(ZoomLevel zoomLevel)
    {
      switch (zoomLevel)
      {
        case ZoomLevel.FitWidth:
          // For example, a 1200 px viewport with a widest page of 1180 gives 1200 / 1200 = 1.0.
          ZoomVal(scrollVwr.ViewportWidth / Math.Max(1, m_maxWidth + 2 * PAGE_GAP));
          break;
        case ZoomLevel.FitPage:
          // Uses the height of the first page in the map, or 1 with none. A 900 px viewport with
          // an 1100 px page gives 900 / 1120 ≈ 0.80.
          ZoomVal(scrollVwr.ViewportHeight / Math.Max(1, m_page2pic.Values.Select(p => p.Height).DefaultIfEmpty(1).First() + 2 * PAGE_GAP));
          break;
        case ZoomLevel.ZoomIn:
          // Steps by a factor of 1.25: 1 → 1.25 → 1.5625, and back down by the same factor.
          ZoomVal(m_scaleRatio * 1.25);
          break;
        case ZoomLevel.ZoomOut:
          ZoomVal(m_scaleRatio / 1.25);
          break;
      }
    }

    public void ZoomVal(double zoomLevel)
    {
      // Rejecting zero, negative, NaN and infinite values keeps m_scaleRatio a usable divisor for
      // AddStampAnnotation.
      if (zoomLevel <= 0 || double.IsNaN(zoomLevel) || double.IsInfinity(zoomLevel))
        return;
      m_scaleRatio = zoomLevel;
      Invalidate();
    }

    /// <summary>Sizes the viewer to its pages at the zoom, and tells the client.</summary>
    public void Invalidate()
    {
      // Sizes are unscaled: the width covers the 10 px left gap plus the widest page, and the
      // height runs to the lowest page bottom plus 10. The LayoutTransform then scales both, so
      // the ScrollViewer's extent follows the zoom.
      pnlViewer.Width = m_maxWidth + PAGE_GAP;
      pnlViewer.Height = m_page2pic.Values.Select(p => Canvas.GetTop(p) + p.Height).DefaultIfEmpty(0).Max() + PAGE_GAP;
      pnlViewer.LayoutTransform = new ScaleTransform(m_scaleRatio, m_scaleRatio);
      // Only the height is sent to the client here.
      m_clientDocWindow?.SetPanelHeight(pnlViewer.Height);
      pnlViewer.InvalidateVisual();
    }

    public void GetScrollPosition(out double v, out double h)
    {
      v = scrollVwr.VerticalOffset;
      h = scrollVwr.HorizontalOffset;
    }

    public void SetScrollPosition(double v, double h)
    {
      scrollVwr.ScrollToVerticalOffset(v);
      scrollVwr.ScrollToHorizontalOffset(h);
    }

    public void SetReadonlyMode(bool isReadonlySignature, bool isReadonlyTextBox, bool isReadonlyCheckBox)
    {
      m_isReadonlySignature = isReadonlySignature;
      m_isReadonlyTextBox = isReadonlyTextBox;
      m_isReadonlyCheckBox = isReadonlyCheckBox;
      foreach (var control in m_textField2Button.Values)
      {
        // Read-only text controls are disabled and cannot take focus, and a TextBox is also made
        // read-only.
        control.IsEnabled = !m_isReadonlyTextBox;
        control.Focusable = !m_isReadonlyTextBox;
        if (control is TextBox textBox)
          textBox.IsReadOnly = m_isReadonlyTextBox;
      }
      foreach (var checkBox in m_checkBoxField2CheckBox.Values)
        checkBox.IsEnabled = !m_isReadonlyCheckBox;
    }

    /// <summary>Magnifies the document for reading, or returns it to its size.</summary>
    public void StartAccessebilityMode(bool turnOn)
    {
      // Sets an absolute zoom of 1.5 or 1.0, so any earlier zoom level is dropped.
      ZoomVal(turnOn ? 1.5 : 1.0);
    }

    public bool SetSettings(Dictionary<string, string> settings)
    {
      AppSettingsData.ApplySettings(settings);
      // Returns true whatever ApplySettings did with the values.
      return true;
    }
  }
}
