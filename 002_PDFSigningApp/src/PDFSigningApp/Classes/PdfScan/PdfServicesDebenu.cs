/*
 * Wraps one process-wide PDF library instance, loaded on first use, to load documents, read and
 * add form fields, render or convert pages, merge files and find text positions. The library keeps
 * its own selected document, selected page and origin, and every instance of this class shares
 * them. Callers load a document first, through LoadPdf or the loads inside some methods, then
 * query or edit it, then drop it with RemoveDocument. Many methods call SelectPage or SetOrigin,
 * which changes what later calls act on. The field readers turn field bounds into fractions of the
 * page size, and AddNewField and DoesFieldExist scale such fractions back by the page size.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using DebenuPDFLibraryDLL1115;
using log4net;
using NBidi;
using PDFSigningApp.Classes.IOC;

namespace PDFSigningApp.Classes.PdfScan
{
  /// <summary>
  /// All fields are static, so every object of this class works on the same library and the same
  /// loaded documents.
  /// </summary>
  internal class PdfServicesDebenu : IPdfServices, IPdfServicesScan, IPdfServicesSearch, IPdfServiceMerge
  {
    private static readonly ILog log = LogManager.GetLogger("PdfServicesDebenu");
    /// <summary>
    /// ExecutionAndPublication lets only one thread run InitializeLibrary and caches its result. A
    /// null result after a failure is cached too, until FreeLibrary installs a new Lazy.
    /// </summary>
    private static Lazy<PDFLibrary> pdflibLazy = new Lazy<PDFLibrary>(InitializeLibrary, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Only RenderPage takes this lock; no other method here uses it.
    /// </summary>
    private static object m_renderLock = new object();

    /// <summary>
    /// Reading pdflib starts lazy initialization, so the first call here may load the library. It
    /// returns true only if that load and unlock succeeded.
    /// </summary>
    public bool IsPdfLibraryLoaded() => pdflib != null;

    /// <summary>
    /// Returns null in three cases: the constructor throws, LibraryLoaded reports failure, or
    /// Unlocked returns 0. In the last case the library is released before returning.
    /// </summary>
    private static PDFLibrary InitializeLibrary()
    {
      log.Debug(string.Format("LoadLibrary, process is 64 bit = {0}", Environment.Is64BitProcess));
      PDFLibrary retval;
      try
      {
        log.Debug("Loading version 1155");
        retval = new PDFLibrary("DebenuPDFLibraryDLL1115.dll");
      }
      catch (Exception ex)
      {
        log.Error(ex);
        return null;
      }
      if (retval.LibraryLoaded())
      {
        retval.UnlockKey("YOUR_DEBENU_LICENSE_KEY");
        {
          // Success is judged by Unlocked() afterwards, not by the return value of UnlockKey.
          if (retval.Unlocked() != 0)
          {
            log.Debug("Library unlocked successfully.");
            return retval;
          }
          else
          {
            log.Error("License error");
            retval.ReleaseLibrary();
          }
        }
      }
      else
      {
        log.Error("Could not load library");
      }

      retval = null;
      return retval;
    }

    /// <summary>
    /// Every use in this class goes through the Lazy, so whichever method runs first triggers the
    /// load.
    /// </summary>
    private PDFLibrary pdflib
    {
      get
      {
        return pdflibLazy.Value;
      }
    }

    /// <summary>
    /// Both failures throw, so the method only ever returns true. The loaded document becomes the
    /// one that later calls act on.
    /// </summary>
    public bool LoadPdf(byte[] pdf)
    {
      if (pdflib == null)
      {
        log.Error("Failed to load Debenu library");
        throw new TorreliaException("Failed to load Debenu library");
      }

      var result = pdflib.LoadFromString(pdf, "");
      if (result != 1)
      {
        log.Error(string.Format("Failed to load PDF document, err: {0}", result));
        throw new TorreliaException(string.Format("Failed to load PDF document, err: {0}", result));
      }
      return true;
    }

    public int PageCount()
    {
      return pdflib.PageCount();
    }

    /// <summary>
    /// The lock makes renders from different threads run one at a time, and the same page number is
    /// both selected and passed to the render call.
    /// </summary>
    public byte[] RenderPage(int page, int scanDPI)
    {
      lock (m_renderLock)
      {
        pdflib.SelectPage(page);
        return pdflib.RenderPageToString(scanDPI, page, 1);
      }
    }

    /// <summary>
    /// Removes whichever document is selected, normally the one LoadPdf loaded. Any result other
    /// than 1 is logged and returned as false.
    /// </summary>
    public bool RemoveDocument()
    {
      var currentDoc = pdflib.SelectedDocument();
      var result = pdflib.RemoveDocument(currentDoc);
      if (result != 1)
      {
        log.Error(string.Format("Failed to remove document, err: {0}", result));
        return false;
      }
      return true;
    }

    /// <summary>
    /// Loads the file, turns one page, and writes it back to the same path. The finally block
    /// removes the loaded document whether or not an exception occurred. Returns false if the
    /// library is missing, the load fails or an exception is caught.
    /// </summary>
    public bool RotatePage(string file, int page, bool clockwise)
    {
      if (IsPdfLibraryLoaded())
      {
        if (pdflib.LoadFromFile(file, "") == 1)
        {
          try
          {
            // Rotate the page by 90 degrees
            pdflib.SelectPage(page);
            if (clockwise)
              pdflib.RotatePage((pdflib.PageRotation() + 90) % 360);
            else
              pdflib.RotatePage((pdflib.PageRotation() - 90) % 360);

            // Saves the document
            pdflib.SaveToFile(file);
            return true;
          }
          catch (Exception ex)
          {
            log.Error(ex);
          }
          finally
          {
            pdflib.RemoveDocument(pdflib.SelectedDocument());
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns an empty array rather than null when the library or the load fails. Otherwise it
    /// passes the same angle to every page, saves to bytes and removes the loaded document.
    /// </summary>
    public byte[] RotatePDF(byte[] pdf, int angle)
    {
      if (!IsPdfLibraryLoaded() || pdflib.LoadFromString(pdf, "") != 1)
      {
        log.Error("Failed to load PDF document or library is not properly instantiated");
        return new byte[0];
      }

      // Loop through the pages in the document
      for (int p = 1; p <= pdflib.PageCount(); p++)
      {
        // Select the page
        pdflib.SelectPage(p);

        // Rotate the page
        pdflib.RotatePage(angle);
      }

      var result = pdflib.SaveToString();
      pdflib.RemoveDocument(pdflib.SelectedDocument());
      return result;
    }

    /// <summary>
    /// Works on the selected document and returns the library's result unchanged.
    /// </summary>
    public int DeletePages(int startPage, int pageCount)
    {
      return pdflib.DeletePages(startPage, pageCount);
    }

    /// <summary>
    /// Works on the selected document and sets the origin first, so the bounds are read in that
    /// origin. It can return false after the field already exists, for example when sizing fails.
    /// </summary>
    public bool AddNewField(int page, int origin, string name, double left, double top, double width, double height, bool isRelative, bool isRequired, int fieldType, int textSize, string caption = "", string description = "")
    {
      pdflib.SelectPage(page);
      pdflib.SetOrigin(origin);

      // Sets the PDF form's NeedAppearances flag, which tells viewers to build the field
      // appearances themselves.
      int dflt = 1;
      pdflib.SetNeedAppearances(dflt);

      // Create the empty signature field
      var formFieldId = pdflib.NewFormField(name, fieldType);
      // An id of 0 means no field was created, and nothing else is set.
      if (formFieldId == 0)
      {
        log.Error("Could not create form field");
        return false;
      }

      if (isRequired)
        pdflib.SetFormFieldRequired(formFieldId, 1);

      // Relative values are fractions of the page: left 0.1 on a page 600 wide becomes 60.
      if (isRelative)
      {
        left *= pdflib.PageWidth();
        top *= pdflib.PageHeight();
        width *= pdflib.PageWidth();
        height *= pdflib.PageHeight();
      }

      // Move and Resize Form Field
      if (pdflib.SetFormFieldBounds(formFieldId, left, top, width, height) == 0)
      {
        log.Error($"Could not set form field bounds");
        return false;
      }

      // A size of 0 or less keeps the library's default text size.
      if (textSize > 0)
      {
        if (pdflib.SetFormFieldTextSize(formFieldId, textSize) == 0)
        {
          log.Error("Could not set form field text size");
          return false;
        }
      }

      pdflib.SetFormFieldCaption(formFieldId, caption);
      pdflib.SetFormFieldDescription(formFieldId, description);
      return true;
    }

    /// <summary>
    /// Field indices run from 1 to FormFieldCount. With unsigned true, a signature field with a
    /// non-empty value counts as signed and is left out; with false, all signature fields are
    /// returned.
    /// </summary>
    public string[] GetSignatureFieldNames(bool unsigned)
    {
      var ret = new List<string>();
      var fieldsCount = pdflib.FormFieldCount();
      for (var i = 1; i <= fieldsCount; i++)
      {
        var fieldType = pdflib.GetFormFieldType(i);
        if (fieldType == (int)FormFieldType.FORM_FIELD_TYPE_SIGNATURE)
        {
          var fieldName = pdflib.GetFormFieldTitle(i);
          var fieldValue = pdflib.GetFormFieldValue(i);
          if (!String.IsNullOrEmpty(fieldValue) && unsigned)
          {
            log.Debug($"Skipping {fieldName}, already signed.");
            continue;
          }
          ret.Add(fieldName);
        }
      }
      return ret.ToArray();
    }

    /// <summary>
    /// Returns the titles of text fields in index order, duplicates included.
    /// </summary>
    public string[] GetTextFieldNames()
    {
      var ret = new List<string>();
      var fieldsCount = pdflib.FormFieldCount();
      for (var i = 1; i <= fieldsCount; i++)
      {
        var fieldType = pdflib.GetFormFieldType(i);
        if (fieldType == (int)FormFieldType.FORM_FIELD_TYPE_TEXT)
        {
          var fieldName = pdflib.GetFormFieldTitle(i);
          ret.Add(fieldName);
        }
      }
      return ret.ToArray();
    }

    /// <summary>
    /// Serializes the selected document, including edits made by AddNewField or AddText.
    /// </summary>
    public byte[] Pdf()
    {
      return pdflib.SaveToString();
    }

    /// <summary>
    /// Prints pages 1 through PageCount, and any library result above 0 counts as success.
    /// </summary>
    public bool PrintDocument(string printerName)
    {
      log.Debug($@"Print document, printerName: {printerName}");
      var printParams = pdflib.PrintOptions(1, 0, string.Empty);
      return pdflib.PrintDocument(printerName, 1, pdflib.PageCount(), printParams) > 0;
    }

    /// <summary>
    /// The text is converted by NBidi from logical to visual order before it is used. The font
    /// subset and the drawing both use the converted string, so the subset covers the drawn
    /// characters. If the font id is 0 or less, nothing is drawn and the method returns false.
    /// </summary>
    public bool AddText(int page, string text, double size, int alignment, double left, double top, double width)
    {
      pdflib.SelectPage(page);
      pdflib.SetOrigin(1);
      pdflib.CombineContentStreams();
      pdflib.NormalizePage(1);

      text = NBidi.NBidi.LogicalToVisual(text);
      var id = pdflib.AddTrueTypeSubsettedFont("Arial Unicode MS", text, 0);
      if (id > 0)
      {
        pdflib.SelectFont(id);
        pdflib.SetTextSize(size);
        pdflib.SetTextAlign(alignment);
        pdflib.DrawWrappedText(left, top, width, text);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Leaves this page selected, so later calls that don't select a page act on it.
    /// </summary>
    public double PageWidth(int page)
    {
      pdflib.SelectPage(page);
      return pdflib.PageWidth();
    }

    public double PageHeight(int page)
    {
      pdflib.SelectPage(page);
      return pdflib.PageHeight();
    }

    /// <summary>
    /// The origin is set before reading, so coordinates in the returned text follow it.
    /// GetPlaceHolderPositions parses this text as CSV rows.
    /// </summary>
    public string GetPageText(int page, int origin)
    {
      pdflib.SetOrigin(origin);
      pdflib.SelectPage(page);

      var returnValueSingleStream = 4;
      return pdflib.GetPageText(returnValueSingleStream);
    }

    /// <summary>
    /// Collects unsigned fields of type code 6, reading their bounds with a top-left origin. Each
    /// position is stored as a fraction of the page and adjusted for the page rotation.
    /// </summary>
    public DebenuFormFieldData[] GetSignatureFieldData()
    {
      var ret = new List<DebenuFormFieldData>();
      pdflib.SetOrigin((int)DebenuOriginTypes.ORIGIN_TOP_LEFT);

      var fieldsCount = pdflib.FormFieldCount();
      log.Debug($"Total number of fields in the document: {fieldsCount}");
      for (var i = 1; i <= fieldsCount; i++)
      {
        var fieldType = pdflib.GetFormFieldType(i);
        if (fieldType != 6)
        {
          continue;
        }

        var fieldName = pdflib.GetFormFieldTitle(i);
        // The first field with a given name is kept and later ones with that name are skipped.
        if (ret.Any(df => df.Name == fieldName))
        {
          continue;
        }

        var formFieldData = new DebenuFormFieldData
        {
          FieldType = fieldType,
          Page = pdflib.GetFormFieldPage(i),
          IsRequired = pdflib.GetFormFieldRequired(i) == 1,
          Name = fieldName,
          Description = pdflib.GetFormFieldDescription(i),
          Caption = pdflib.GetFormFieldCaption(i),
          TabIndex = pdflib.GetFormFieldTabOrderEx(i, (int)ObjectOrderFields.FORM_FIELD_TAB)
        };

        pdflib.SelectPage(formFieldData.Page);
        var PageRotation = pdflib.PageRotation();
        log.Debug($@"Found signature field: {formFieldData.Name}");

        var fieldValue = pdflib.GetFormFieldValue(i);
        // A signed field is dropped before its bounds are read. Because it is never added, a later
        // field with the same name is still examined.
        if (!string.IsNullOrWhiteSpace(fieldValue))
        {
          log.Debug($@"Signature: {formFieldData.Name} is already signed, skipping...");
          continue;
        }

        double width;
        double height;
        var rotation = pdflib.PageRotation();

        // Set relative field position
        // https://www.debenu.com/support/debenu_pdf_library_dll/pdflibrary_html_ref/PDFLibaryInfoFormFieldRelativePosition.html
        if (rotation == 0 || rotation == 180)
        {
          // At 0 and 180 degrees the page box width and height are used as they are.
          width = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Width);
          height = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Height);

          formFieldData.RelWidth = pdflib.GetFormFieldBound(i, 2) / width;
          formFieldData.RelHeight = pdflib.GetFormFieldBound(i, 3) / height;

          if (rotation == 0)
          {
            formFieldData.RelLeft = pdflib.GetFormFieldBound(i, 0) / width;
            formFieldData.RelTop = pdflib.GetFormFieldBound(i, 1) / height;
          }
          else //rotation == 180
          {
            // At 180 degrees both axes are mirrored. For example, with width 600, a field at left
            // 100 that is 60 wide gives RelWidth 0.1 and RelLeft 500/600 - 0.1 ≈ 0.733.
            formFieldData.RelLeft = (width - pdflib.GetFormFieldBound(i, 0)) / width - formFieldData.RelWidth;
            formFieldData.RelTop = (height - pdflib.GetFormFieldBound(i, 1)) / height - formFieldData.RelHeight;
          }
        }
        else
        {
          // At 90 and 270 degrees the page box sides swap, and bound 2 sets RelHeight while bound
          // 3 sets RelWidth.
          height = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Width);
          width = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Height);

          formFieldData.RelHeight = pdflib.GetFormFieldBound(i, 2) / height;
          formFieldData.RelWidth = pdflib.GetFormFieldBound(i, 3) / width;

          // At 90 degrees bound 0 gives the top and bound 1 is mirrored across the swapped width.
          // At 270 degrees it is the other way round. Any other rotation leaves RelLeft and RelTop
          // unset.
          if (rotation == 90)
          {
            formFieldData.RelTop = pdflib.GetFormFieldBound(i, 0) / height;
            formFieldData.RelLeft = (width - pdflib.GetFormFieldBound(i, 1)) / width - formFieldData.RelWidth;
          }
          else if (rotation == 270)
          {
            formFieldData.RelTop = (height - pdflib.GetFormFieldBound(i, 0)) / height - formFieldData.RelHeight;
            formFieldData.RelLeft = pdflib.GetFormFieldBound(i, 1) / width;
          }
        }

        ret.Add(formFieldData);
      }

      return ret.ToArray();
    }

    /// <summary>
    /// Returns every text field with its value, flags and bounds as page fractions. Unlike the
    /// signature reader, it makes no rotation adjustment and no check for duplicate names.
    /// </summary>
    public DebenuFormFieldData[] GetTextFieldData()
    {
      var ret = new List<DebenuFormFieldData>();
      pdflib.SetOrigin((int)DebenuOriginTypes.ORIGIN_TOP_LEFT);

      var fieldsCount = pdflib.FormFieldCount();

      // These two carry over between loop passes. A type-7 field sets them to its kid count and
      // title, and each following text field uses up one count and takes that title.
      var fieldIndexesToRemove = 0;
      var kidTitle = "";
      for (var i = 1; i <= fieldsCount; i++)
      {
        var data = new DebenuFormFieldData();

        var fieldType = pdflib.GetFormFieldType(i);

        if (fieldType == 7) //parent (container) field
        {
          fieldIndexesToRemove = pdflib.GetFormFieldKidCount(i);
          kidTitle = pdflib.GetFormFieldTitle(i);
        }

        if (fieldType != (int)FormFieldType.FORM_FIELD_TYPE_TEXT) continue;

        data.Page = pdflib.GetFormFieldPage(i);
        pdflib.SelectPage(data.Page);

        data.Name = pdflib.GetFormFieldTitle(i);

        if (fieldIndexesToRemove > 0)//this TEXT field is a kid of some other field
        {
          fieldIndexesToRemove--;
          data.Name = kidTitle;
        }

        // An unnamed field gets a fixed label followed by its loop index, so the fourth field's
        // name ends in 4.
        if (string.IsNullOrEmpty(data.Name))
          data.Name = "שדה טקסט " + i;
        var width = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Width);
        var height = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Height);

        data.Text = pdflib.GetFormFieldValue(i);

        data.RelLeft = pdflib.GetFormFieldBound(i, 0) / (double)width;
        data.RelTop = pdflib.GetFormFieldBound(i, 1) / (double)height;
        data.RelWidth = pdflib.GetFormFieldBound(i, 2) / (double)width;
        data.RelHeight = pdflib.GetFormFieldBound(i, 3) / (double)height;

        data.IsRequired = pdflib.GetFormFieldRequired(i) == 1;
        data.IsReadonly = pdflib.GetFormFieldReadOnly(i) == 1;

        data.TabIndex = pdflib.GetFormFieldTabOrderEx(i, (int)ObjectOrderFields.FORM_FIELD_TAB);

        ret.Add(data);
      }

      return ret.ToArray();
    }

    /// <summary>
    /// Builds one group per checkbox field that isn't read-only. The group lists each of the
    /// field's kids or, if it has none, the field itself, with bounds as page fractions.
    /// </summary>
    public DebenuCheckBoxGroup[] GetCheckboxFieldData()
    {
      var ret = new List<DebenuCheckBoxGroup>();

      pdflib.SetOrigin((int)DebenuOriginTypes.ORIGIN_TOP_LEFT);
      var fieldsCount = pdflib.FormFieldCount();

      for (var i = 1; i <= fieldsCount; i++)
      {
        var fieldType = pdflib.GetFormFieldType(i);
        if (fieldType != (int)FormFieldType.FORM_FIELD_TYPE_CHECKBOX)
          continue;

        if (pdflib.GetFormFieldReadOnly(i) == (int)ObjectAttributes.FORM_FIELD_READONLY)
          continue;

        var checkBoxGroup = new DebenuCheckBoxGroup();
        ret.Add(checkBoxGroup);

        //checkBoxGroup originally consists of FORM_FIELD_TYPE_CHECKBOX fields only, RADIOBUTTONS should be splitted afterwards on caller's side
        checkBoxGroup.Name = pdflib.GetFormFieldTitle(i);

        var fieldIndexes = new List<int>();
        var childrenCount = pdflib.GetFormFieldKidCount(i);

        if (childrenCount > 0)
        {
          for (var k = 1; k <= childrenCount; k++)
          {
            // Kid indices from GetFormFieldKidTempIndex are then used like ordinary field indices
            // for page, bounds and subname.
            var childTempIndex = pdflib.GetFormFieldKidTempIndex(i, k);
            fieldIndexes.Add(childTempIndex);
          }
        }
        else
        {
          fieldIndexes.Add(i);
        }
        
        foreach (var index in fieldIndexes)
        {
          var data = new DebenuFormFieldData();

          data.Page = pdflib.GetFormFieldPage(index);
          pdflib.SelectPage(data.Page);

          var width = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Width);
          var height = pdflib.GetPageBox(1, (int)DebenuPageBox.kPageBox_Height);

          data.RelLeft = pdflib.GetFormFieldBound(index, 0) / (double)width;
          data.RelTop = pdflib.GetFormFieldBound(index, 1) / (double)height;
          data.RelWidth = pdflib.GetFormFieldBound(index, 2) / (double)width;
          data.RelHeight = pdflib.GetFormFieldBound(index, 3) / (double)height;

          //set related data
          data.Name = checkBoxGroup.Name;
          // A widget counts as checked when the group's value, read from the parent index i,
          // equals the widget's subname, ignoring case.
          data.IsChecked = pdflib.GetFormFieldValue(i).Equals(pdflib.GetFormFieldSubName(index, 2), StringComparison.InvariantCultureIgnoreCase);
          data.Subname = pdflib.GetFormFieldSubName(index, 2);
          data.TabIndex = pdflib.GetFormFieldTabOrderEx(index, (int)ObjectOrderFields.FORM_FIELD_TAB);

          checkBoxGroup.Fields.Add(data);
        }

      }

      return ret.ToArray();
    }

    /// <summary>
    /// Scales fieldData's fractions by the current page width and height. It then looks for a
    /// signature, text or checkbox field on the same page, not read-only, whose four bounds each
    /// fall within AppSettingsData.ErrDelta, or whose centre falls within that delta. For example,
    /// RelLeft 0.1 on a page 600 wide expects bound 0 near 60.
    /// </summary>
    public bool DoesFieldExist(DebenuFormFieldData fieldData)
    {
      var err = AppSettingsData.ErrDelta;

      var fieldsCount = pdflib.FormFieldCount();
      for (var i = 1; i <= fieldsCount; i++)
      {
        var fieldType = pdflib.GetFormFieldType(i);
        switch (fieldType)
        {
          case (int)FormFieldType.FORM_FIELD_TYPE_SIGNATURE:
          case (int)FormFieldType.FORM_FIELD_TYPE_TEXT:
          case (int)FormFieldType.FORM_FIELD_TYPE_CHECKBOX:
            {
              var readonlyflag = pdflib.GetFormFieldReadOnly(i);
              // Read-only fields are never matched.
              if (readonlyflag == 1) continue;

              var page = pdflib.GetFormFieldPage(i);
              if (page != fieldData.Page) continue;
              pdflib.SelectPage(page);

              if (Math.Abs(pdflib.GetFormFieldBound(i, 0) - (fieldData.RelLeft * pdflib.PageWidth())) < err &&
                  Math.Abs(pdflib.GetFormFieldBound(i, 1) - (fieldData.RelTop * pdflib.PageHeight())) < err &&
                  Math.Abs(pdflib.GetFormFieldBound(i, 2) - (fieldData.RelWidth * pdflib.PageWidth())) < err &&
                  Math.Abs(pdflib.GetFormFieldBound(i, 3) - (fieldData.RelHeight * pdflib.PageHeight())) < err)
              {
                return true;
              }

              // The field centre adds half the width to bound 0 and subtracts half the height from
              // bound 1. The expected centre is built the same way from the relative values.
              var x = pdflib.GetFormFieldBound(i, 0) + (pdflib.GetFormFieldBound(i, 2) / 2);
              var y = pdflib.GetFormFieldBound(i, 1) - (pdflib.GetFormFieldBound(i, 3) / 2);

              var centerX = (fieldData.RelLeft + (fieldData.RelWidth / 2)) * pdflib.PageWidth();
              var centerY = (fieldData.RelTop - (fieldData.RelHeight / 2)) * pdflib.PageHeight();

              if (Math.Abs(x - centerX) < err && Math.Abs(y - centerY) < err)
              {
                return true;
              }

              // This break only leaves the switch; the loop moves on to the next field.
              break;
            }
        }
      }

      return false;
    }

    /// <summary>
    /// Renders the page range "1-" plus the page count at ScanDPI into one multipage TIFF. The
    /// bytes are read back while the temp file is still in scope.
    /// </summary>
    public byte[] Pdf2Tiff()
    {
      var dpi = AppSettingsData.ScanDPI;
      using (var tf = TempFile.New())
      {
        pdflib.RenderAsMultipageTIFFToFile(dpi, "1-" + pdflib.PageCount(), 0, 0, (string)tf);

        return File.ReadAllBytes((string)tf);
      }
    }

    /// <summary>
    /// Adds the image to the selected document, sizes the page to the image and draws it at full
    /// size. Returns an empty array if the library isn't loaded.
    /// </summary>
    public byte[] Image2Pdf(byte[] image)
    {
      if (!IsPdfLibraryLoaded())
        return new byte[0];

      var imgIdx = 0;

      //PNG
      var imageType = Encoding.ASCII.GetString(image, 0, 4);
      if (imageType.EndsWith(@"png", StringComparison.InvariantCultureIgnoreCase))
        imgIdx = pdflib.AddImageFromString(image, (int)ImageFormat.IFF_PNG);
      else
        imgIdx = pdflib.AddImageFromString(image, (int)ImageFormat.IFF_UNKNOWN);
      pdflib.SelectImage(imgIdx);
      var resX = pdflib.ImageHorizontalResolution();
      var resY = pdflib.ImageVerticalResolution();
      // A resolution of 0 falls back to 72, so each pixel becomes one point.
      if (resX == 0) resX = 72;
      if (resY == 0) resY = 72;
      // Converts pixels to points: 1200 pixels at 300 dpi give 1200 / 300 * 72 = 288.
      var width = (pdflib.ImageWidth() / (double)resX) * 72.0;
      var height = (pdflib.ImageHeight() / (double)resY) * 72.0;
      pdflib.SetPageDimensions(width, height);
      pdflib.SetOrigin((int)DebenuOriginTypes.ORIGIN_TOP_LEFT);

      pdflib.DrawImage(0, 0, width, height);
      return pdflib.SaveToString();
    }

    /// <summary>
    /// Returns null if the library isn't loaded or if the merge result is lower than the number of
    /// inputs. Otherwise it returns the merged file's bytes.
    /// </summary>
    public byte[] MergeDocuments(List<byte[]> documents)
    {
      log.Debug($@"Merging {documents?.Count} files");
      if (!IsPdfLibraryLoaded()) return null;

      // Each input is written to its own temp file because the merge works on file names.
      var tmpFiles = documents.Select(doc =>
      {
        var tmp = TempFile.New();
        File.WriteAllBytes((string)tmp, doc);
        return tmp;
      }).ToList();

      //set new file list
      foreach (var tmpPdf in tmpFiles)
      {
        pdflib.AddToFileList("MergedList", (string)tmpPdf);
      }

      //merge all files into single pdf
      using var retFile = TempFile.New();
      var mergedFileList = pdflib.MergeFileList("MergedList", (string)retFile);
      // The list is cleared and the input temp files are disposed before the result is checked, so
      // this cleanup also runs when the merge fails.
      pdflib.ClearFileList("MergedList");
      tmpFiles.ForEach(tmp => tmp.Dispose());
      if (mergedFileList < documents.Count)
      {
        log.Debug($@"Merge failed, result: {mergedFileList}");
        return null;
      }

      return File.ReadAllBytes((string)retFile);
    }

    /// <summary>
    /// Returns one entry per page image that lies inside a type-6 field's box. It then adds one
    /// entry with no bytes for each signature field that has no such image.
    /// </summary>
    public DebenuImageData[] GetSignatureImages()
    {
      var imageDatas = new List<DebenuImageData>();

      pdflib.SetOrigin((int)DebenuOriginTypes.ORIGIN_TOP_LEFT);
      var formFields = pdflib.FormFieldCount();

      // The dictionary is keyed by field index. The page list holds each page once, so each page's
      // images are listed only once.
      var dicRectParentFieldNames = new Dictionary<int, RectangleF>();
      var dicPageParentFieldNames = new List<int>();

      //Get fields bounds first
      for (var field = 1; field <= formFields; field++)
      {
        var fieldType = pdflib.GetFormFieldType(field);
        if (fieldType != 6) continue;

        var rect = new RectangleF(
            Convert.ToSingle(pdflib.GetFormFieldBound(field, 0)),
            Convert.ToSingle(pdflib.GetFormFieldBound(field, 1)),
            Convert.ToSingle(pdflib.GetFormFieldBound(field, 2)),
            Convert.ToSingle(pdflib.GetFormFieldBound(field, 3))
        );

        dicRectParentFieldNames[field] = rect;

        var fieldPage = pdflib.GetFormFieldPage(field);
        if (!dicPageParentFieldNames.Contains(fieldPage))
            dicPageParentFieldNames.Add(fieldPage);
      }

      //Get image data for each field
      foreach (var page in dicPageParentFieldNames)
      {
        pdflib.SelectPage(page);
        var imageList = pdflib.GetPageImageList(
            (int)DebenuImageLocationTypes.kFromPageContent);
        var imageCount = pdflib.GetImageListCount(imageList);

        for (var i = 1; i <= imageCount; i++)
        {
          var imageType = pdflib.GetImageListItemIntProperty(imageList, i, (int)ImageListItemProperties.kType);
          var imageResource = pdflib.GetImageListItemIntProperty(imageList, i, (int)ImageListItemProperties.kResource);

          // Width and height are absolute differences, so the rectangle does not depend on which
          // edge has the larger value.
          var imageRect = new RectangleF(
              Convert.ToSingle(pdflib.GetImageListItemDblProperty(imageList, i, (int)ImageListItemProperties.kLeft)),
              Convert.ToSingle(pdflib.GetImageListItemDblProperty(imageList, i, (int)ImageListItemProperties.kTop)),
              Convert.ToSingle(Math.Abs(pdflib.GetImageListItemDblProperty(imageList, i, (int)ImageListItemProperties.kRight) - pdflib.GetImageListItemDblProperty(imageList, i, (int)ImageListItemProperties.kLeft))),
              Convert.ToSingle(Math.Abs(pdflib.GetImageListItemDblProperty(imageList, i, (int)ImageListItemProperties.kBottom) - pdflib.GetImageListItemDblProperty(imageList, i, (int)ImageListItemProperties.kTop)))
          );

          //Find the parent field name by it's bounding box
          var formFieldName = string.Empty;
          // The first field on this page whose box fully contains the image supplies the name.
          foreach (var fieldNumberKey in dicRectParentFieldNames.Keys)
          {
            if (pdflib.GetFormFieldPage(fieldNumberKey) != page) continue;

            var fieldBound = dicRectParentFieldNames[fieldNumberKey];
            if (fieldBound.Contains(imageRect))
            {
              formFieldName = pdflib.GetFormFieldTitle(fieldNumberKey);
              break;
            }
          }

          using (var tmp = TempFile.New())
          {
            // Every image on the page is written to a temp file and read back, but only images
            // matched to a field are kept.
            pdflib.SaveImageListItemDataToFile(imageList, i, 0, (string)tmp);
            var imageBytes = File.ReadAllBytes((string)tmp);
            if (!string.IsNullOrEmpty(formFieldName))
            {
              imageDatas.Add(new DebenuImageData
              {
                ImageBytes = imageBytes,
                ImageFormat = imageType,
                SignatureName = formFieldName
              });
            }
          }
        }
      }

      //Find signatures
      for (var i = 1; i <= pdflib.FormFieldCount(); i++)
      {
        var fieldType = pdflib.GetFormFieldType(i);
        if (fieldType != (int)FormFieldType.FORM_FIELD_TYPE_SIGNATURE) continue;

        var signatureName = pdflib.GetFormFieldTitle(i);

        // A signature field without a matched image gets an entry with ImageFormat 1 and no bytes,
        // so each signature field name appears at least once.
        if (!imageDatas.Any(t => t.SignatureName == signatureName))
          imageDatas.Add(new DebenuImageData { ImageFormat = 1, SignatureName = signatureName });
      }

      return imageDatas.ToArray();
    }

    public byte[] ResizePdfToA4(byte[] doc)
    {
      // Nothing here removes the loaded document, so it stays selected after the method returns.
      pdflib.LoadFromString(doc, null);
      pdflib.SetOrigin((int)DebenuOriginTypes.ORIGIN_TOP_LEFT);

      //first page width
      for (var p = 1; p <= pdflib.PageCount(); p++)
      {
        pdflib.SelectPage(1);
        var width = pdflib.PageWidth();
        var height = pdflib.PageHeight();

        //A4 595 x 842 points
        var f = 595 / width;

        // f scales the width to 595, the width of A4 in points. A 612 by 792 page gives f ≈ 0.972
        // and a new page of 595 by 770.
        var currentPage = pdflib.CapturePage(1);
        pdflib.NewPage();
        pdflib.SetPageDimensions(width * f, height * f);
        pdflib.DrawCapturedPage(currentPage, 0, 0, width * f, height * f);
      }

      return pdflib.SaveToString();
    }

    /// <summary>
    /// Releases the library and installs a fresh Lazy, so the next access loads it again. If it was
    /// never loaded, the null check itself loads it first.
    /// </summary>
    public void FreeLibrary()
    {
      log.Debug("FreeLibrary");
      if (pdflib != null)
      {
        pdflib.ReleaseLibrary();
      }
      pdflibLazy = new Lazy<PDFLibrary>(InitializeLibrary, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Works through the DI container's service instance. If the load fails, it throws before the
    /// try block. Errors after that are logged and the rows gathered so far are returned. The
    /// finally block removes the document either way.
    /// </summary>
    public List<PlaceHolderMatchInfo> GetPlaceHolderPositions(PlaceHolderSearchInput searchInput)
    {
      var result = new List<PlaceHolderMatchInfo>();
      log.Debug(string.Format("file size: {0}, waiting for lock...", searchInput?.Pdf?.Length));

      log.Debug(@"loading pdf file...");
      DIContainer.PdfServicesInstance.LoadPdf(searchInput.Pdf);
      log.Debug(@"pdf file loaded.");

      try
      {
        var pages = DIContainer.PdfServicesInstance.PageCount();
        for (int p = 1; p <= pages; p++)
        {
          string page_text = DIContainer.PdfServicesInstance.GetPageText(p, (int)searchInput.Origin);
          using (var byteStream = new MemoryStream(Encoding.UTF8.GetBytes(page_text)))
          using (var csvReader = new CsvFileReader(byteStream, EmptyLineBehavior.NoColumns))
          {
            var row = new List<string>();
            while (csvReader.ReadRow(row))
            {
              // The last column holds the text. If the bidi conversion throws, the raw text is
              // kept and the row is still added.
              var text = row[row.Count - 1];
              try
              {
                text = NBidi.NBidi.LogicalToVisual(text);
              }
              catch (Exception ex)
              {
                log.Error(string.Format("Text: {0} on page: {1}", text, p), ex);
              }

              // Columns 9 and 10 give Left and Top, and columns 5 and 6 give Right and Bottom.
              var matchInfo = new PlaceHolderMatchInfo()
              {
                Page = p,
                Left = row[9].ToNumber<double>(),
                Top = row[10].ToNumber<double>(),
                Right = row[5].ToNumber<double>(),
                Bottom = row[6].ToNumber<double>(),
                PageWidth = DIContainer.PdfServicesInstance.PageWidth(p),
                PageHeight = DIContainer.PdfServicesInstance.PageHeight(p),
                Text = text
              };
              result.Add(matchInfo);
            }
          }
        }
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
      finally
      {
        DIContainer.PdfServicesInstance.RemoveDocument();
      }

      return result;
    }
  }
}
