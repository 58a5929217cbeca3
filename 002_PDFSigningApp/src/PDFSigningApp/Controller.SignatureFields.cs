/*
 * Manages the signature fields shown over the document canvas. Each field is a Button mapped from
 * its SignaturePosition in m_sig2Button, and its placement is mirrored into m_clientDocWindow as a
 * placeholder, plus a picture once signed. User-drawn field widgets are added to pnlViewer, and
 * their template's OK and Cancel buttons commit or discard them. Background images are kept per
 * field name in _signature2background and applied only to unsigned buttons. Name-prefix lists
 * decide which fields are shown or visited, and PDF byte work (signing, rotation, TIFF conversion,
 * placeholder fields) goes to pdf2ImgService; signing and TIFF conversion log failures and return
 * an empty array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using log4net;
using log4net.Config;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;
using PDFSigningApp.Classes.WebSocket;
using PDFSigningApp.Interfaces;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Point = System.Windows.Point;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using log4net.Core;
using PDFSigningApp.Properties;
using WindowState = System.Windows.WindowState;
using PDFSigningApp.Primitives;

namespace PDFSigningApp
{
  public partial class Controller : UserControl, IController
  {
    /// <summary>
    /// Sets an image as the background for the signature of this field
    /// Can be null, then the image will be the field caption
    /// </summary>
    /// <param name="fieldName">name of field</param>
    /// <param name="image">byte array of image</param>
    /// <returns>true if succeeded</returns>
    public bool SetSignatureBackgroundForField(string fieldName, byte[] image)
    {
      try
      {
        log.Debug("SetSignatureBackgroundForField: " + fieldName);
        BitmapSource bsrc = null;
        // Lookup is by name and takes the first match, so with duplicate names only that entry's
        // ID reaches the client window, while the button loop below still updates every button
        // with the name.
        var sig = m_sig2Button.Select(s => s.Key).FirstOrDefault(s => s.Name == fieldName);
        if (sig == null)
        {
          log.Warn("SetSignatureBackgroundForField - Signature does not exist for name: " + fieldName);
          return false;
        }

        Guid sigGuid = sig.ID;

        // A null image clears the stored background and sends null to the client window, so the
        // field falls back to its caption.
        if (image == null)
        {
          log.Debug("SetSignatureBackgroundForField, setting background image to null for field: " + fieldName);
          _signature2background[fieldName] = null;
          m_clientDocWindow.SetSignatureForField(sigGuid, null);
        }
        else
        {
          log.Debug("SetSignatureBackgroundForField, loading image...");
          // The stream is not disposed because GDI+ Image.FromStream needs it open for the whole
          // life of the bitmap, which is kept in the map and drawn again later.
          MemoryStream ms = new MemoryStream(image);
          {
            // The cast expects a raster image; an image decoded as another Image type throws here,
            // the catch below logs it, and the method returns false.
            var bmp = (Bitmap) System.Drawing.Image.FromStream(ms);
            bsrc = bmp.ToBitmapSource();
            // This stored entry is what ScrollToUnsignedSignature checks to skip its red flash for
            // this field.
            _signature2background[fieldName] = bmp;
            
            // sends and set the new bitmap once
            m_clientDocWindow.SetSignatureForField(sigGuid, bsrc);
          }
        }

        // Only unsigned buttons (no BitmapImageSource) get the background, so a signed field keeps
        // its signature appearance.
        IEnumerable<Button> sigButtonsWithoutBackImages = m_sig2Button
          .Where(a => a.Key.BitmapImageSource == null && a.Key.Name == fieldName)
          .Select(a => a.Value);

        foreach (Button button in sigButtonsWithoutBackImages)
        {
          if (bsrc != null)
          {
            log.Debug("SetSignatureBackgroundForField, found a field: " + fieldName + ", setting image for this field");
            var brush = new ImageBrush(bsrc) { Stretch = Stretch.Uniform, TileMode = TileMode.None};
            button.Background = brush;
          }
          else
          {
            // ClearValue returns the button to its styled default background instead of forcing a
            // new brush.
            button.ClearValue(Control.BackgroundProperty);
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        log.Error(ex);
        return false;
      }
    }

   
    /// <summary>
    /// Adds a new signature field widget whose OK button places
    /// the signature and whose Cancel button discards it
    /// </summary>
    /// <param name="newSigFieldInfo">new signature field parameters</param>
    /// <param name="pages">list of pages to place the signature on</param>
    private void AddSignaturesInternal(NewSigFieldInfo newSigFieldInfo, int[] pages)
    {
      // Tag carries the field parameters for the OK handler, and MinWidth/MinHeight are the floors
      // that ResizeThumb_DragDelta clamps to.
      ContentControl resizingControl = new ContentControl
      {
        Tag = newSigFieldInfo, 
        Width = newSigFieldInfo.Width, 
        Height = newSigFieldInfo.Height,
        MinWidth = 50,
        MinHeight = 20,
      };

      // get pnlViewer (canvas) top
      Point pnlViewerTopPoint = pnlViewer.PointFromScreen(scrollVwr.PointToScreen(new Point(0, 0)));

      // Left is used as given, so only the vertical position follows the scroll offset.
      Canvas.SetLeft(resizingControl, newSigFieldInfo.Left);
      Canvas.SetTop(resizingControl, pnlViewerTopPoint.Y + newSigFieldInfo.Top);

      // The rectangle ignores hit testing so mouse input reaches the move and resize thumbs in the
      // template.
      var rect = new Rectangle()
      {
        Fill = System.Windows.Media.Brushes.Azure,
        Stroke = System.Windows.Media.Brushes.Black,
        IsHitTestVisible = false
      };
      resizingControl.Content = rect;

      // DesignerItemTemplate must contain parts named OK and Cancel, because the Loaded handler
      // looks them up and subscribes to them directly.
      resizingControl.Template = (ControlTemplate)FindResource("DesignerItemTemplate");
      pnlViewer.Children.Add(resizingControl);

      // Template parts can only be found once the template is applied, so the buttons are wired in
      // Loaded rather than here.
      resizingControl.Loaded += (sender, _) =>
      {
        ContentControl cc = sender as ContentControl;

        // Find OK button
        Button btnOk = cc.Template.FindName("OK", cc) as Button;
        btnOk.Click += (e, b) =>
        {
          // A null page list comes from AddNewSignature and places one field; otherwise the widget
          // is replicated on the listed pages, and a false result raises the cancel event.
          if (pages == null)
          {
            SetSingleSignature(cc);
          }
          else
          {
            if (SetSignatureOnEveryPage(cc, pages) == false)
            {
              this.OnSignatureFieldAddCanceled?.Invoke();
            }
          }
        };


        // Find Cancel button
        Button btnCancel = cc.Template.FindName("Cancel", cc) as Button;
        btnCancel.Click += (f, b) =>
        {
          log.Debug("Cancel button clicked on the new signature widget");
          // Removing the widget from the canvas is the whole discard; no field or placeholder was
          // created yet.
          pnlViewer.Children.Remove(cc);
          this.OnSignatureFieldAddCanceled?.Invoke();
        };

      };

      // A supplied background replaces the rectangle. The stream and GDI+ bitmap live only for
      // this block, and the widget keeps just the converted BitmapSource.
      if (newSigFieldInfo.Background != null)
      {
        using (MemoryStream ms = new MemoryStream(newSigFieldInfo.Background))
        using (var bmp = System.Drawing.Image.FromStream(ms) as Bitmap)
        {
          var bsrc = bmp.ToBitmapSource();

          // add image to the new signature
          resizingControl.Content = new Image { Source = bsrc, IsHitTestVisible = false};
        };
      }

    }

    /// <summary>The widget's move handle: its place on the canvas follows the drag.</summary>
    private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
      // The thumb sits inside the widget's template, so TemplatedParent is the widget. Each drag
      // delta is added to its current canvas position.
      var widget = (ContentControl)((Thumb)sender).TemplatedParent;
      Canvas.SetLeft(widget, Canvas.GetLeft(widget) + e.HorizontalChange);
      Canvas.SetTop(widget, Canvas.GetTop(widget) + e.VerticalChange);
    }

    /// <summary>The widget's resize handle: its size follows the drag, down to its minimum.</summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
      var widget = (ContentControl)((Thumb)sender).TemplatedParent;
      // Each step is clamped to the minimum: a width of 60 dragged by -30 gives max(50, 30) = 50.
      widget.Width = Math.Max(widget.MinWidth, widget.Width + e.HorizontalChange);
      widget.Height = Math.Max(widget.MinHeight, widget.Height + e.VerticalChange);
    }

    public void AddNewSignature(NewSigFieldInfo newSigFieldInfo)
    {
      // Passing null pages makes the OK button place a single field.
      AddSignaturesInternal(newSigFieldInfo, null);
    }

    public void AddNewSignatureOnEveryPage(NewSigFieldInfo newSigFieldInfo, int[] pages)
    {
      if (pages == null)
      {
        // A null page list means every page in m_page2pic, in the dictionary's key order.
        AddSignaturesInternal(newSigFieldInfo, m_page2pic.Keys.ToArray());
      }
      else
      {
        AddSignaturesInternal(newSigFieldInfo, pages);
      }
    }

    /// <summary>
    /// Applies all new signature fields on the document
    /// </summary>
    public void SetAllSignatures()
    {
      // foreach ContentControl (widget) that is the new signature window
      foreach (ContentControl cc in pnlViewer
        .Children
        .OfType<ContentControl>()
        .Where(c => string.Format("{0}", c.Tag) == "SIGNATURE")
        .ToList())
      {
        // The widgets are copied to a list first, so changes to pnlViewer.Children during
        // placement cannot break the enumeration.
        SetSingleSignature(cc);
      }
    }

    public void SetNoSignFields(string[] prefixes)
    {

      // Null leaves the previous prefixes in place, a non-null array replaces the whole list, and
      // an empty array clears it.
      if (prefixes != null)
      {
        log.Debug("Prefixes: " + string.Join(",", prefixes));
      }
      else
      {
        log.Warn("No prefixes set.");
        return;
      }
      _noSignFields.Clear();
      _noSignFields.AddRange(prefixes);

    }
    
    public void SetNoVisitFields(string[] prefixes)
    {

      // Same replace rule as SetNoSignFields. ScrollToUnsignedSignature skips fields whose names
      // start with any of these prefixes.
      if (prefixes != null)
      {
        log.Debug("Prefixes: " + string.Join(",", prefixes));
      }
      else
      {
        log.Warn("No prefixes set.");
        return;
      }
      _noVisitFields.Clear();
      _noVisitFields.AddRange(prefixes);

    }


    #region protocol API

    public void ChooseSignatureImage()
    {
      log.Debug("ChooseSignatureImage");
      ChooseSigImageWindow c = new ChooseSigImageWindow();
      // ShowDialog is modal, so this call blocks until the window closes.
      c.ShowDialog();
    }



    public void RefreshSignatureFields()
    {
      var acceptFields = AppSettingsData.AcceptSigFields;
      foreach (SignaturePosition position in m_sig2Button.Keys)
      {
        bool oldStatus = position.IsVisible;
        // An empty accept list shows every field; otherwise a name must start with one entry. With
        // {"Sig"}, "Sig1" is shown and "Other" collapsed.
        position.IsVisible = !acceptFields.Any() || acceptFields.Any(position.Name.StartsWith);
        m_sig2Button[position].Visibility = position.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        // Every placeholder is removed first and re-added below only for visible fields, so hidden
        // fields leave nothing in the client window.
        m_clientDocWindow.RemoveSigPlaceholder(position.ID);
        // A new field's context menu is swapped for a single Clear item, and the flag is reset so
        // the swap happens only on the first refresh.
        if (position.IsNew)
        {
          var menu = new MenuItem() { Header = Properties.Resources.ResourceManager.GetString("CLEAR", CultureInfo.CurrentCulture) };
          menu.Click += SigButtonMenuClearItemClick;
          m_sig2Button[position].ContextMenu.Items.Clear();
          m_sig2Button[position].ContextMenu.Items.Add(menu);
          position.IsNew = false;
        }

        if (position.IsVisible)
        {
          Button b = m_sig2Button[position];
          double left = Canvas.GetLeft(b);
          double top = Canvas.GetTop(b);
          double width = b.Width;
          double height = b.Height;

          // A signed field gets its placeholder and then its picture, both at the button's current
          // canvas rectangle.
          if (position.BitmapImageSource != null)
          {
            m_clientDocWindow.AddSigPlaceholder(
              position.ID,
              left,
              top,
              width,
              height);
            m_clientDocWindow.AddSigPicture(
              position.BitmapImageSource,
              position.ID,
              left,
              top,
              width,
              height);
          }
          else
          {
            m_clientDocWindow.AddSigPlaceholder(
              position.ID,
              left,
              top,
              width,
              height);
          }
        }
      }

    }

    public byte[] SignPDF(
      byte[] pdf,
      byte[] img,
      ImageFormat imageFormat,
      double left,
      double top, 
      double width,
      double height,
      int page,
      string fieldName, 
      bool isNewField,
      X509Certificate2 signingCertificate,
      DigestAlgorithm digestAlgorithm,
      int certificationLevel = 0,
      bool includeDescription = false)
    {
      try
      {
        // The single field name is wrapped in an array for the service. Any exception is logged
        // and turned into an empty array, so callers test Length rather than catch.
        var res = pdf2ImgService.SignPDF(
          pdf,
          img,
          imageFormat,
          left,
          top,
          width,
          height,
          page,
          new[] { fieldName },
          isNewField,
          signingCertificate,
          digestAlgorithm,
          null,
          certificationLevel,
          includeDescription);
        return res;
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
      return new byte[0];
    }

    /// <summary>
    /// Sets the signing certificate of this controller
    /// </summary>
    /// <param name="certificate">PKCS#12 bytes</param>
    /// <param name="password">password for PKCS#12 bytes</param>
    /// <param name="field">the field name for which this certificate has to be used on, use * for default to all fields</param>
    public void SetSigningCertificate(byte[] certificate, string password, string field = "*")
    {
      try
      {
        log.Debug("Setting signing certificate for field: " + field);
        // The certificate is stored per field name, and "*" is the default key. A later call with
        // the same field replaces the earlier one. If loading fails, the error is logged, the
        // previous entry is removed so no other certificate signs the field, and the caller gets
        // the error.
        m_signingCertificateMap[field] = new X509Certificate2(certificate, password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
      }
      catch (Exception ex)
      {
        log.Error(ex);
        m_signingCertificateMap.Remove(field);
        throw;
      }
    }
    
    public void ScrollToUnsignedSignature(int durationMs, bool invoke, string name = null)
    {
      // Candidates are unsigned fields whose names avoid the no-visit prefixes, start with name
      // when one is given, contain no ignore entry (a substring test) and start with an accept
      // entry when that list is set. They are taken in reading order: page, then Y1, then X1.
      Button sigButton = this.m_sig2Button
        .Where(a => a.Key.BitmapImageSource == null)
        .Where(a => !this._noVisitFields.Any(f=> a.Key.Name.StartsWithInvariant(f)))
        .Where(a => name == null || a.Key.Name.StartsWithInvariant(name))
        .Where(a => !AppSettingsData.IgnoreSigFields.Any() || !AppSettingsData.IgnoreSigFields.Any(f => a.Key.Name.Contains(f)))
        .Where(a => !AppSettingsData.AcceptSigFields.Any() || AppSettingsData.AcceptSigFields.Any(f => a.Key.Name.StartsWith(f)))
        .OrderBy(a => a.Key.Page)
        .ThenBy(a => a.Key.Y1)
        .ThenBy(a => a.Key.X1)
        .Select(a => a.Value)
        .FirstOrDefault();


      if (sigButton == null)
      {
        log.Warn("No button found for next scrolling, name = " + name);
        return;
      }

      if (durationMs > 0)
      {
        // Places the button a third down the viewport. For example, top 1000 at scale 0.5 with a
        // 600-high viewport gives 500 - 200 = 300.
        var scrollToVerticalOffset = (Canvas.GetTop(sigButton) * m_scaleRatio) - (scrollVwr.ViewportHeight/3);
        log.Debug($"Scrolling animation duration: {durationMs}, from: {scrollVwr.VerticalOffset} to {scrollToVerticalOffset}");
        // NaN comes from an unset Canvas.Top or an unmeasured viewer; the scroll is skipped rather
        // than animated to NaN.
        if (double.IsNaN(scrollToVerticalOffset) || double.IsNaN(scrollVwr.VerticalOffset))
          return;
        DoubleAnimation animation = new DoubleAnimation
        {
          From = scrollVwr.VerticalOffset,
          To = scrollToVerticalOffset,
          Duration = new Duration(TimeSpan.FromMilliseconds(durationMs))
        };
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        Storyboard.SetTarget(animation, scrollVwr);
        // ScrollViewer's VerticalOffset is read-only, so the animation drives an attached property
        // from ScrollAnimationBehavior instead.
        Storyboard.SetTargetProperty(animation, new PropertyPath(ScrollAnimationBehavior.VerticalOffsetProperty));
        storyboard.Completed += (o, e) =>
        {
          try
          {
            // The flash animates Background.Color, which an image brush lacks, so it runs only
            // when neither a default nor a per-field background applies; any failure is logged.
            if (this._defaultSignatureBackground == null && !this._signature2background.ContainsKey(((SignaturePosition)sigButton.Tag).Name))
            {
              ColorAnimation flashAnimation = new ColorAnimation(Colors.Red, Colors.White, new Duration(TimeSpan.FromSeconds(2)));
              Storyboard.SetTarget(flashAnimation, sigButton);
              Storyboard.SetTargetProperty(flashAnimation, new PropertyPath("Background.Color"));
              Storyboard flashStoryboard = new Storyboard();
              flashStoryboard.Children.Add(flashAnimation);

              flashStoryboard.Begin();
            }
          }
          catch (Exception ex)
          {
            log.Error(ex);
          }

          // The click is queued on the dispatcher after the scroll finishes, so the field's click
          // handler runs with the field already in view.
          if (invoke)
          {
            this.Dispatcher.BeginInvoke(() => { sigButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); });
          }
        };
        storyboard.Begin();
      }
      else
      {
        try
        {
          // The instant path uses the same offset formula and always flashes. The invoke flag has
          // no effect here.
          var scrollTo = (Canvas.GetTop(sigButton) * m_scaleRatio) - (scrollVwr.ViewportHeight/3);
          log.Debug($"Scrolling to: {scrollTo}");
          if (double.IsNaN(scrollTo))
          {
            return;
          }

          scrollVwr.ScrollToVerticalOffset(scrollTo);
          ColorAnimation flashAnimation = new ColorAnimation(Colors.Red, Colors.White, new Duration(TimeSpan.FromSeconds(2)));
          Storyboard.SetTarget(flashAnimation, sigButton);
          Storyboard.SetTargetProperty(flashAnimation, new PropertyPath("Background.Color"));
          Storyboard flashStoryboard = new Storyboard();
          flashStoryboard.Children.Add(flashAnimation);

          flashStoryboard.Begin();
        }
        catch (Exception ex)
        {
          log.Error(ex);
        }
      }
    }

    public void SigButtonCreateFromSigInfo(SigFieldInfo sigFieldInfo)
    {

      // IsNew marks the field for the Delete menu at creation and for the Clear menu swap on the
      // next RefreshSignatureFields.
      SigButtonCreate(new SignaturePosition
      {
        Name = sigFieldInfo.Name,
        X1 = sigFieldInfo.X1,
        Y1 = sigFieldInfo.Y1,
        X2 = sigFieldInfo.X2,
        Y2 = sigFieldInfo.Y2,
        Page = sigFieldInfo.Page,
        Description = sigFieldInfo.Description,
        IsNew = true
      });
    }
    
    public void DeleteSignatureField(string name)
    {
      // Unknown names do nothing. Otherwise the first match is removed from the map, the canvas
      // and the client window.
      SignaturePosition toDelete = m_sig2Button.Keys.FirstOrDefault(s => s.Name == name);
      if (toDelete != null)
      {
        Button btnToDelete = m_sig2Button[toDelete];
        m_sig2Button.Remove(toDelete);
        this.pnlViewer.Children.Remove(btnToDelete);
        m_clientDocWindow?.RemoveSigPlaceholder(toDelete.ID);
      }
    }

    public void ClearSignatureField(string name)
    {
      SignaturePosition position = m_sig2Button.Keys.FirstOrDefault(s => s.Name == name);
      if (position == null)
      {
        return;
      }
      Button b = m_sig2Button[position];
      if (b == null)
      {
        return;
      }
      // If the content is no longer the caption TextBlock, the position's initial content is put
      // back.
      if (!(b.Content is TextBlock))
      {
        b.Content = position?.InitialContent;
      }
      double left = Canvas.GetLeft(b);
      double top = Canvas.GetTop(b);
      double width = b.Width;
      double height = b.Height;

      // Nulling BitmapImageSource makes the field count as unsigned again for scrolling and
      // background updates.
      position.BioData = null;
      position.BitmapImageSource = null;

      Guid id = position.ID;
      log.Debug($"Clearing signature for {id}");

      // Remove then add leaves the client window with a bare placeholder and no signature picture.
      m_clientDocWindow.RemoveSigPlaceholder(id);
      
      m_clientDocWindow.AddSigPlaceholder(
        id,
        left,
        top,
        width,
        height);
    }

    #endregion

    private void SigButtonCreate(SignaturePosition sigPosition)
    {
      log.Debug($"Creating new signature button: {sigPosition.Name} at page: {sigPosition.Page}");

      // With DisplaySignatureName on, the caption prefers Description over Name; with it off, the
      // caption is empty text.
      string displayText = "";
      if (AppSettingsData.DisplaySignatureName)
      {
        if (!string.IsNullOrEmpty(sigPosition.Description))
        {
          displayText = sigPosition.Description;
        }
        else
        {
          displayText = sigPosition.Name;
        }
      }

      // The Tag holds the position, which ScrollToUnsignedSignature casts back. Hidden keeps the
      // button's layout space, unlike the Collapsed used by RefreshSignatureFields.
      Button sigButton = new Button
      {
        Opacity = 0.8,
        Width = sigPosition.Width,
        Height = sigPosition.Height,
        Content = new TextBlock() { Text = displayText, TextWrapping = TextWrapping.Wrap},
        Tag = sigPosition,
        Visibility = sigPosition.IsVisible ? Visibility.Visible : Visibility.Hidden,
        TabIndex = sigPosition.TabIndex,
      };

      // The page must exist in m_page2pic, or the indexer throws. Field coordinates are relative
      // to that page picture: a page at top 2000 with Y1 150 puts the button at 2150.
      double parentLeft = Canvas.GetLeft(m_page2pic[sigPosition.Page]);
      double parentTop = Canvas.GetTop(m_page2pic[sigPosition.Page]);

      if (_defaultSignatureBackground != null)
      {
        var bsrc = _defaultSignatureBackground.ToBitmapSource();
        var brush = new ImageBrush(bsrc) { TileMode = TileMode.None, Stretch = Stretch.Uniform };
        sigButton.Background = brush;
      }

      this.pnlViewer.Children.Add(sigButton);
      Canvas.SetLeft(sigButton, parentLeft + sigPosition.X1);
      Canvas.SetTop(sigButton, parentTop + sigPosition.Y1);
      Canvas.SetRight(sigButton, parentLeft + sigPosition.X2);
      Canvas.SetBottom(sigButton, parentTop + sigPosition.Y2);

      // fix size in case the position is wrong
      if (sigPosition.PicWidth == 0 || sigPosition.PicHeight == 0)
      {
        sigPosition.PicWidth = m_page2pic[sigPosition.Page].Width;
        sigPosition.PicHeight = m_page2pic[sigPosition.Page].Height;
      }

      SigButtonSetClick(sigButton);
      // Dictionary.Add throws if this key is already present.
      m_sig2Button.Add(sigPosition, sigButton);
      if (!AppSettingsData.AcceptSigFields.Any() || AppSettingsData.AcceptSigFields.Any(sigPosition.Name.StartsWith))
      {
        // Applies the same accept-prefix rule as RefreshSignatureFields. The placeholder is queued
        // at ContextIdle, so it runs after higher-priority dispatcher work already queued, such as
        // layout.
        this.Dispatcher.BeginInvoke(() =>
        {
          m_clientDocWindow?.AddSigPlaceholder(
            sigPosition.ID,
            Canvas.GetLeft(sigButton),
            Canvas.GetTop(sigButton),
            sigButton.Width,
            sigButton.Height);
        }, DispatcherPriority.ContextIdle);
      }

      // Only fields created as new and without the new-signature prefix in the field name get a
      // Delete menu. Delete acts only while the field is unsigned.
      if (!sigPosition.Name.StartsWith(AppSettingsData.NewSignaturePrefix) && sigPosition.IsNew)
      {
        // The button is created without a context menu, so this is the only place one is attached
        // at creation.
        sigButton.ContextMenu = new ContextMenu();
        var menu = new MenuItem() { Header = Properties.Resources.ResourceManager.GetString("DELETE", CultureInfo.CurrentCulture) };
        menu.Click += ((a, b) =>
        {
          if (sigPosition.BitmapImageSource == null)
          {
            DeleteSignatureField(sigPosition.Name);
            OnSignatureFieldDeleted?.Invoke(sigPosition.Name);
          }
        });
        sigButton.ContextMenu.Items.Add(menu);
      }

    }

    private byte[] SetPDFFieldsFromPlaceholders(byte[] pdfbytes)
    {
      // pdfbytes may be null here; the interpolation then logs an empty length.
      log.Debug($"file size: {pdfbytes?.Length}");
      // A document that has signature fields already had its placeholders made into fields.
      if (pdf2ImgService.GetSignatureFieldNames(pdfbytes, false).Any())
        return pdfbytes;
      // Only a document with no signature fields reaches this call, which builds fields from its
      // placeholders.
      return pdf2ImgService.SetPDFFieldsFromPlaceholders(pdfbytes);
    }

    public byte[] RotatePDF(byte[] pdf, int angle)
    {
      // There is no try block here, so service exceptions reach the caller, unlike
      // ConvertPDF2Tiff.
      return pdf2ImgService.RotatePDF(pdf, angle);
    }

    public byte[] ConvertPDF2Tiff(byte[] buffer)
    {
      try
      {
        // Failures are logged and give an empty array instead of an exception.
        return pdf2ImgService.ConvertPdf2Tiff(buffer);
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
      return new byte[0];
    }

  }
}
