/*
 * Builds the final signed PDFs and reports signature counts for a WPF control that hosts PDF
 * pages, and draws freehand marker strokes on its viewer panel. GetDocuments reads each working
 * file from disk and passes its byte buffer through a chain of pdf2ImgService calls. Each call
 * returns the next buffer through an out parameter. The signature counters all read m_sig2Button,
 * and _fileRefOffsets and _fileRefPageCount map a document ID to its range of pages. Text changes,
 * scrolling and marker lines are mirrored to m_clientDocWindow when it is set, and marker drawing
 * expects the order button down, moves, button up, because only the button-down handler creates
 * m_currentPolyline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using PDFSigningApp.Classes;
using PDFSigningApp.Interfaces;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using PDFSigningApp.Classes.PdfScan;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using PDFSigningApp.Primitives;
using log4net;
using System.Drawing.Imaging;
using System.Windows.Ink;

namespace PDFSigningApp
{
  public partial class Controller : UserControl, IController
  {
    public List<FileRef2Bytes> GetDocuments()
    {
      log.Debug("Get all signature positions");
      var sigs = m_sig2Button.Select(a => a.Key).ToArray();
      log.Debug(string.Format("Found signature positions: {0}, setting signature background...", sigs.Length));

      pdf2ImgService.SetSignatureBackground(_defaultSignatureBackground);
      pdf2ImgService.SetSignature2Background(_signature2background);
      pdf2ImgService.SetSigningCertificate(m_signingCertificateMap);

      var docsWithSignatures = new List<FileRef2Bytes>();

      // With no working files the caller gets an empty list rather than null, so the result can be
      // iterated without a check.
      if (m_workingFiles == null)
      {
        log.Warn("No working file...");
        return docsWithSignatures;
      }

      log.Debug(string.Format("Working files number: {0}", m_workingFiles.Count));

      //These need only be added to the first of the input files. These will be placed on the first output file
      if (m_workingFiles.Count == 1)
      {
        // Extra pages are added only when there is exactly one working file; with two or more,
        // m_additionalPages is left as it is.
        log.Debug(string.Format("Adding images, additional pages: {0}, add bitmaps flag: {1}", m_additionalPages.Count, AppSettingsData.AddBitmaps));
        var bytes = File.ReadAllBytes(m_workingFiles.First().FilePath);
        if (AppSettingsData.AddBitmaps)
        {
          bytes = AddImages(bytes, m_additionalPages);
          // The file is overwritten here so the read in the loop below picks up the added images;
          // they are in it now, so the next call does not add them again.
          File.WriteAllBytes(m_workingFiles.First().FilePath, bytes);
          m_additionalPages.Clear();
        }
      }

      log.Debug("Getting text and checkbox positions");
      var textPositions = m_textField2Button.Select(a => a.Key).ToList();
      // Several checkbox fields can share one group value, so Distinct passes each group to the
      // service once.
      var checkBoxPositions = m_checkBoxField2CheckBoxGroup.Values.Distinct().ToList();
      var comments = m_comment2image.Select(a => a.Key).ToList();
      foreach (var file in m_workingFiles)
      {
        log.Debug("Working on doc id: " + file.DocId + ", path: " + file.FilePath);

        // Each file is read again here, so for a single working file the buffer includes the
        // images written to disk above.
        var buf = File.ReadAllBytes(file.FilePath);
        // The dictionary indexer throws KeyNotFoundException for a DocId missing from either map;
        // unlike GetNumOfUnsignedSignaturesEx, nothing is checked first.
        int pageOffset = _fileRefOffsets[file.DocId];
        int pageCount = _fileRefPageCount[file.DocId];

        log.Debug("Setting annotation stamps...");
        // Each step takes the current buf and replaces it with its output. Stamps, named comments,
        // field values and signature graphics therefore build on one another in this order.
        pdf2ImgService.SetAnnotationStamps(buf, pageOffset, pageCount, m_stamp2image, out buf);
        pdf2ImgService.SetNamedComments(buf, comments, out buf);

        log.Debug("Setting field values...");
        // A false return drops this file from the result, so the returned list can be shorter than
        // m_workingFiles.
        if (!pdf2ImgService.SetFieldValues(buf, pageOffset, textPositions, checkBoxPositions, out buf))
        {
          continue;
        }
        log.Debug("Set signature field graphics...");
        if (!pdf2ImgService.SignatureFieldsSetGraphics(buf, pageOffset, pageCount, new List<SignaturePosition>(sigs), out buf))
        {
          continue;
        }

        // A signature counts for this file when offset < Page <= offset + pageCount; e.g. offset
        // 3, count 2 takes pages 4 and 5, the same range GetNumOfUnsignedSignaturesEx counts.
        var docWithSigs = new FileRef2Bytes(file.DocId, buf)
        {
          OptionalSignaturesNum =
            m_sig2Button.Select(a => a.Key).Count(a =>
              !a.IsRequired && (a.Page > pageOffset && !(a.Page > pageOffset + pageCount)
            )),

          SignedOptionalSignaturesNum = m_sig2Button
          .Select(a => a.Key)
          .Count(a =>
              !a.IsRequired &&
              a.BitmapImageSource != null &&
              (a.Page > pageOffset && !(a.Page > pageOffset + pageCount))
            ),
          RequiredSignaturesNum = m_sig2Button
          .Select(a => a.Key)
          .Count(a =>
              a.IsRequired &&
              (a.Page > pageOffset && !(a.Page > pageOffset + pageCount))
            ),
          SignedRequiredSignaturesNum = m_sig2Button
          .Select(a => a.Key)
          .Count(a =>
              a.IsRequired &&
              a.BitmapImageSource != null &&
              (a.Page > pageOffset && !(a.Page > pageOffset + pageCount))
            ),


        };

        docsWithSignatures.Add(docWithSigs);
      }

      return docsWithSignatures;
    }

    public string GetDocumentBase64()
    {
      var d = GetDocument();
      return d.ToBase64();
    }

    public int GetNumOfPages()
    {
      // The page count is the number of entries in m_page2pic, so it reflects only the pages
      // loaded into that map.
      return m_page2pic.Count();
    }

    public void SetTextFieldValue(string field, string value)
    {
      // An unknown field name or a null value is ignored with a warning, and both the field model
      // and the UI stay unchanged.
      if (!m_textField2Button.Any(k => k.Key.Name == field))
      {
        log.Warn("Trying to set value for a field that does not exist: " + field);
        return;
      }

      if (value == null)
      {
        log.Warn("Trying to set null value");
        return;
      }

      // If several fields share a name, only the first match is updated.
      var kvp = m_textField2Button.FirstOrDefault(a => a.Key.Name == field);
      var tfp = kvp.Key;
      var tb = kvp.Value;

      // The on-screen control is updated only when it is a TextBox, while tfp.Text is set in every
      // case.
      if (tb is TextBox tbx)
      {
        tbx.Text = value;
      }

      tfp.Text = value;

      log.Debug(string.Format("Setting text field value : {0} for field: {1}, ID: {2}", value, field, tfp.ID));
      m_clientDocWindow?.SetText(tfp.ID, value);
    }



    private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      // When m_enableEmitScrollEvents is off, scroll changes are not forwarded at all.
      if (!m_enableEmitScrollEvents)
        return;

      if (m_clientDocWindow != null && m_syncScroll)
      {
        // Offsets become fractions of the scrollable range, so the other window can apply them to
        // its own size. For example, an offset of 250 with an extent of 1000 and a viewport of 500
        // gives 250/500 = 0.5. When the extent equals the viewport, the double division is 0/0 and
        // gives NaN.
        double vertical = e.VerticalOffset / (e.ExtentHeight - e.ViewportHeight);
        double horizontal = e.HorizontalOffset / (e.ExtentWidth - e.ViewportWidth);
        m_clientDocWindow.ScrollChanged(horizontal, vertical);
      }
    }


    private void PnlViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ButtonState == MouseButtonState.Pressed && m_markerMode)
      {
        m_markerCurrentPoint = e.GetPosition(pnlViewer);
        m_currentPolyline = new Polyline();
        // MarkerColor must be a string that ColorConverter accepts, such as a named color or a hex
        // value.
        var color = (Color)ColorConverter.ConvertFromString(AppSettingsData.MarkerColor);
        var brush = new SolidColorBrush(color);
        m_currentPolyline.Stroke = brush;
        m_currentPolyline.Points = new PointCollection { m_markerCurrentPoint };

        m_currentPolyline.StrokeDashCap = PenLineCap.Round;
        m_currentPolyline.StrokeStartLineCap = PenLineCap.Round;
        m_currentPolyline.StrokeEndLineCap = PenLineCap.Round;
        m_currentPolyline.StrokeThickness = AppSettingsData.MarkerThikness;
        m_currentPolyline.StrokeLineJoin = PenLineJoin.Round;

        m_currentPolyline.Opacity = brush.Opacity;

        pnlViewer.Children.Add(m_currentPolyline);
      }
    }

    private void PnlViewer_MouseMove(object sender, MouseEventArgs e)
    {
      if (!m_markerMode || e.LeftButton == MouseButtonState.Released)
        return;

      // A point more than 100 units from the last recorded point is ignored, and the recorded
      // point is not moved. Drawing resumes only once the pointer comes back within 100 units,
      // which avoids one long straight jump.
      Vector v = m_markerCurrentPoint - e.GetPosition(pnlViewer);
      if (v.Length > 100)
      {
        return;
      }

      // The line sent to the client window is always YellowGreen, whatever MarkerColor is set to.
      var line = new Line
      {
        Stroke = Brushes.YellowGreen,
        X1 = m_markerCurrentPoint.X,
        Y1 = m_markerCurrentPoint.Y,
        X2 = e.GetPosition(pnlViewer).X,
        Y2 = e.GetPosition(pnlViewer).Y
      };

      //send the line to the other sides viewer

      //don't draw line with very small distance
      if (v.Length < 1)
        return;


      m_markerCurrentPoint = e.GetPosition(pnlViewer);

      m_currentPolyline.Points.Add(e.GetPosition(pnlViewer));
      InvalidateVisual();

      m_clientDocWindow?.SetMarkerLine(line);
    }

    private void PnlViewer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (!m_markerMode)
        return;

      // This uses the same 100-unit guard as the move handler but has no minimum distance, so
      // releasing the button always adds the final point to the stroke.
      Vector v = m_markerCurrentPoint - e.GetPosition(pnlViewer);
      if (v.Length > 100)
      {
        return;
      }

      var line = new Line
      {
        Stroke = Brushes.YellowGreen,
        X1 = m_markerCurrentPoint.X,
        Y1 = m_markerCurrentPoint.Y,
        X2 = e.GetPosition(pnlViewer).X,
        Y2 = e.GetPosition(pnlViewer).Y
      };

      m_markerCurrentPoint = e.GetPosition(pnlViewer);

      m_currentPolyline.Points.Add(e.GetPosition(pnlViewer));
      InvalidateVisual();

      m_clientDocWindow?.SetMarkerLine(line);
    }

    public List<Tuple<byte[], ImageFormat, string>> ExtractSignatureImages(byte[] pdf)
    {
      // A null pdf returns null rather than an empty list.
      List<Tuple<byte[], ImageFormat, string>> imgs = null;

      if (pdf == null)
        log.Error("pdf is null");
      else
      {
        log.Debug(string.Format("Extracting signature images, file size: {0}, acquire lock...", pdf.Length));
        // The lock covers only the service call, and the finally block releases it even if
        // extraction throws.
        AcquireLock();
        try
        {
          imgs = pdf2ImgService.ExtractSignatureImages(pdf);
        }
        finally
        {
          ReleaseLock();
        }
      }

      return imgs;
    }

    public string GetTextFieldValue(byte[] pdf, string field)
    {
      // A one-field list is requested, so vals[0] is that field's value; if the call fails, the
      // result is an empty string.
      var rc = pdf2ImgService.GetTextFieldValues(pdf, new List<string> { field }, out var vals);

      return rc ? vals[0] : string.Empty;
    }

    public int GetTotalSignaturesNum()
    {
      log.Debug("Get total signatures number");
      // Only visible signature positions are counted here, and every counter below also excludes
      // hidden ones.
      return m_sig2Button.Keys.Count(k =>
        k.IsVisible
      );
    }

    public int GetTotalOptionalSignaturesNum()
    {
      log.Debug("GetTotalOptionalSignaturesNum");
      return m_sig2Button.Select(a => a.Key).Count(a =>
        !a.IsRequired &&
        a.IsVisible
      );
    }

    public int GetTotalRequiredSignaturesNum()
    {
      log.Debug("Get total required sigantures number");
      return m_sig2Button.Select(a => a.Key).Count(a =>
        a.IsRequired &&
        a.IsVisible
      );
    }

    public int GetNumOfUnsignedSignatures()
    {
      log.Debug("GetNumOfUnsignedSignatures");
      return m_sig2Button.Select(a => a.Key).Count(a =>
        a.BitmapImageSource == null &&
        a.IsVisible);
    }

    public int GetNumOfUnsignedSignaturesEx(string docId)
    {
      log.Debug("GetNumOfUnsignedSignaturesEx, docId: " + docId);
      // An unknown docId returns 0, the same value as a fully signed document, so a caller cannot
      // tell the two apart from the result.
      if (!_fileRefOffsets.ContainsKey(docId) || !_fileRefPageCount.ContainsKey(docId))
      {
        log.Error("GetNumOfUnsignedSignaturesEx, docId: " + docId + " does not exist.");
        return 0;
      }

      var pageOffset = _fileRefOffsets[docId];
      var pageCount = _fileRefPageCount[docId];

      // This uses the same page range as GetDocuments, offset < Page <= offset + count. For
      // example, offset 3 with count 2 covers pages 4 and 5.
      var cnt = m_sig2Button.Select(a => a.Key).Count(a =>
        a.BitmapImageSource == null &&
        a.Page > pageOffset &&
        a.Page <= pageOffset + pageCount &&
        a.IsVisible);

      log.Debug(string.Format("GetNumOfUnsignedSignaturesEx, docId: {0}, result: {1}", docId, cnt));

      return cnt;
    }

    public int GetNumOfUnsignedOptionalSignaturesNum()
    {
      log.Debug("GetNumOfUnsignedOptionalSignaturesNum");
      return m_sig2Button.Select(a => a.Key).Count(a =>
        !a.IsRequired &&
        a.BitmapImageSource == null &&
        a.IsVisible);
    }

    public int GetNumOfUnsignedRequiredSignaturesNum()
    {
      log.Debug("GetNumOfUnsignedRequiredSignaturesNum");
      return m_sig2Button.Select(a => a.Key).Count(a =>
        a.IsRequired &&
        a.BitmapImageSource == null &&
        a.IsVisible);
    }
  }
}
