/*
 * Loads one or more PDF documents into the viewer and runs the interactive signing of their
 * signature fields. LoadPDFEx takes the lock and writes each buffer to a temp file, filling fields
 * from placeholders unless a read-only flag is set. LoadPDF then renders every page to images on a
 * background task and, back on the UI thread, builds signature buttons, text fields, checkbox
 * groups and comment placeholders from the combined scan result before releasing the lock. Each
 * signature button opens a modal server signature window, mirrored on the client, and stores the
 * signed image on its SignaturePosition in m_sig2Button. Backgrounds come from a per-field map or
 * a shared default.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using log4net;
using PDFSigningApp.Classes;
using PDFSigningApp.Primitives;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Bitmap = System.Drawing.Bitmap;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;

namespace PDFSigningApp
{
    using Interfaces;
  
    public partial class Controller : UserControl, IController
    {
        /// <summary>
        /// Runs with the lock already held. The final continuation calls ReleaseLock whether the
        /// scan faults, field creation throws or the load succeeds.
        /// </summary>
        private void LoadPDF(List<FileRef2Path> files)
        {
            // The status stays LOADING_DOC until the UI continuation sets IDLE on success or
            // NO_DOC on failure.
            m_controlStatus = ControlStatus.LOADING_DOC;
            
            // ClearAll runs before the new files are added, so whatever it resets cannot remove
            // this batch from m_workingFiles.
            ClearAll();
           
            m_workingFiles.AddRange(files);
         
            // The message viewer stays in front during the scan. It is swapped back only on the
            // success path, so after a failure the message viewer remains shown.
            pnlViewer.Visibility = Visibility.Hidden;
            msgVwr.Visibility = Visibility.Visible;

            // The handlers are attached before the task starts so no scan event is missed. They
            // are detached first thing in the continuation, on both the success and the fault
            // path.
            pdf2ImgService.ImageScanned += Pdf2Img_ImageScanned;
            pdf2ImgService.ScanProgress += Pdf2Img_ScanProgress;

            // Each load gets a fresh page-count map. It is written from the worker task and read
            // only after the task completes.
            _fileRefPageCount = new Dictionary<string, int>();

            // process file in a new thread
            Task.Factory.StartNew(() =>
            {
                // A single ScanResult is threaded through every file. CreateImages takes the
                // previous result and returns the updated one, so NPages is a running total across
                // documents.
                Classes.PdfScan.ScanResult currentScanResult = new Classes.PdfScan.ScanResult();
                
                // get the thubmnail and the label for signatures
                m_workingFiles.ForEach(w =>
                {
                    // The offset is recorded before this file's pages are added. For example, a
                    // 3-page first file gets offset 0 and NPages becomes 3. A 2-page second file
                    // then gets offset 3 and NPages becomes 5. A repeated DocId makes Add throw,
                    // which faults the task.
                    currentScanResult.FileRefOffsets.Add(w.DocId, currentScanResult.NPages);
                    // This reads the temp file that LoadPDFEx wrote for this document.
                    byte[] buffer = File.ReadAllBytes(w.FilePath);
                    currentScanResult = pdf2ImgService.CreateImages(buffer, currentScanResult, true, true);
                    // The pages this file contributed equal the new total minus its offset: 5 - 3
                    // = 2 for the second file in the example above.
                    _fileRefPageCount[w.DocId] = currentScanResult.NPages - currentScanResult.FileRefOffsets[w.DocId];
                });

                return currentScanResult;
            }, System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).ContinueWith(scanResultTask =>
            {
                pdf2ImgService.ImageScanned -= Pdf2Img_ImageScanned;
                pdf2ImgService.ScanProgress -= Pdf2Img_ScanProgress;

                // On a scan fault the whole load is abandoned. State is cleared, listeners receive
                // false, and the status returns to NO_DOC.
                if (scanResultTask.IsFaulted)
                {
                    log.Error(scanResultTask.Exception);
                    ClearAll();
                    OnDocumentLoaded?.Invoke(false);
                    m_controlStatus = ControlStatus.NO_DOC;
                }
                else
                {
                    Classes.PdfScan.ScanResult scanResult = scanResultTask.Result;

                    // The per-document page offsets are kept after the load so that pages can be
                    // mapped back to their DocId.
                    _fileRefOffsets = scanResult.FileRefOffsets;

                    // The panel width is the page width in m_maxWidth plus PAGE_GAP. The same
                    // width is handed to the client document window.
                    pnlViewer.Width = m_maxWidth + PAGE_GAP; //add a little for margins
                    m_clientDocWindow.SetPanelWidth(pnlViewer.Width);

                    try
                    {
                        // Fields are read per input file but located through the combined
                        // scanResult, which holds each DocId's page offset.
                        foreach (var file in files)
                        {
                            // Get signature fields
                            List<SignaturePosition> signatureFields = pdf2ImgService.GetSignatureFields(file, scanResult);
                            // Create buttons
                            foreach (SignaturePosition sigField in signatureFields)
                                SigButtonCreate(sigField);

                            // Get text fields
                            List<TextFieldPosition> textFields = pdf2ImgService.GetTextFields(file, scanResult);
                            foreach (TextFieldPosition textField in textFields)
                                EditTextCreate(textField);

                            // Get checkbox fields
                            List<CheckBoxGroup> checkBoxFields = pdf2ImgService.GetCheckBoxFields(file, scanResult);
                            foreach (var cbg in checkBoxFields)
                                CheckBoxGroupCreate(cbg);
                            
                            // Comment placeholders are registered with a null image. The whole
                            // step is skipped when NoCommentPlaceholders is set.
                            if (!AppSettingsData.NoCommentPlaceholders)
                            {
                                // Get comment placeholders
                                List<CommentPosition> comments = pdf2ImgService.GetComments(file, scanResult);
                                foreach (var comment in comments)
                                    m_comment2image.Add(comment, null);
                            }
                        }

                        {
                            // Read-only flags are applied only after every file's controls exist.
                            // ToList copies the values before the loop runs.
                            m_textField2Button.Select(m => m.Value).ToList().ForEach(el =>
                            {
                                // A read-only text field is both disabled and non-focusable. A
                                // TextBox is also marked IsReadOnly.
                                el.IsEnabled = !m_isReadonlyTextBox;
                                el.Focusable = !m_isReadonlyTextBox;

                                if (el is TextBox txtBox)
                                {
                                    txtBox.IsReadOnly = m_isReadonlyTextBox;
                                }
                            });
                            m_checkBoxField2CheckBox.Select(m => m.Value).ToList().ForEach(el => el.IsEnabled = !m_isReadonlyCheckBox);
                        }
                    }
                    catch (Exception exc)
                    {
                        // Unlike the scan-fault path, this path does not call ClearAll, so
                        // controls built before the exception stay on the panel. The return still
                        // lets the next continuation release the lock.
                        log.Error(exc);
                        OnDocumentLoaded?.Invoke(false);
                        m_controlStatus = ControlStatus.NO_DOC;
                        return;
                    }

                    // The viewer becomes visible only after all controls have been created without
                    // error.
                    pnlViewer.Visibility = Visibility.Visible;
                    msgVwr.Visibility = Visibility.Hidden;

                    Invalidate();

                    scrollVwr.ScrollToTop(); // very important: wpf bug

                    // Any later resize of the scroll viewer triggers a re-layout of the pages and
                    // fields.
                    scrollVwr.SizeChanged += delegate
                    {
                        Invalidate();
                    };
                   
                    // This one-shot timer at Send priority scrolls to the top again 800 ms after
                    // load. It stops itself on its first tick.
                    var dt = new DispatcherTimer(DispatcherPriority.Send);
                    dt.Tick += (s, e) =>
                    {
                        dt.Stop();
                        dt = null;
                        scrollVwr.ScrollToTop();
                    };
                    dt.Interval = TimeSpan.FromMilliseconds(800);
                    dt.Start();

                    // Listeners are told about success before the status changes to IDLE.
                    OnDocumentLoaded?.Invoke(true);
                    m_controlStatus = ControlStatus.IDLE;

                    // The rendered images and bitmaps are dropped once the controls exist. Only
                    // the offsets survive, through _fileRefOffsets.
                    scanResult.ScannedImages.Clear();
                    scanResult.ScannedBitmaps.Clear();
                    scanResult = null;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext()).ContinueWith(task =>
            {
                // A plain ContinueWith runs however the UI continuation ended, so this is where
                // the lock taken in LoadPDFEx is always given back.
                ReleaseLock();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A single buffer is wrapped as one document with DocId "1" and goes through the same path
        /// as a multi-file load.
        /// </summary>
        public void LoadPDF(byte[] bytes)
        {
            List<FileRef2Bytes> loadFiles = new List<FileRef2Bytes>(1) { new FileRef2Bytes("1", bytes) };
            LoadPDFEx(new LoadFilesData() { Files = loadFiles.ToArray() });
        }

        /// <summary>
        /// A null argument is logged and returns before the lock is taken. After AcquireLock, any
        /// exception before LoadPDF hands off is caught below: the lock is released and the
        /// exception rethrown. From that point on, LoadPDF's continuation owns the release.
        /// </summary>
        public void LoadPDFEx(LoadFilesData loadFilesData)
        {
            if (loadFilesData == null)
            {
                log.Error("loadFilesData is null");
                return;
            }

            log.Debug($"files number: {loadFilesData.Files.Length}");
            
            // purpose: prevent multiple instances controller
            AcquireLock();

            try
            {
                List<FileRef2Path> localFiles = new List<FileRef2Path>();

                TextFieldsNotEditable = loadFilesData.TextFieldsReadonly;

                foreach (var ref2Bytes in loadFilesData.Files)
                {
                    byte[] buffer = ref2Bytes.Bytes;

                    // If not in readonly mode
                    if( !(m_isReadonlySignature || m_isReadonlyTextBox || m_isReadonlyCheckBox))
                    {
                        buffer = SetPDFFieldsFromPlaceholders(buffer);
                    }

                    // Each document gets its own temp file, because LoadPDF works from paths
                    // rather than buffers.
                    string tpdf = pdf2ImgService.GetTempFile(".pdf");

                    File.WriteAllBytes(tpdf, buffer);

                    // The DocId travels with the path so that offsets and page counts are keyed by
                    // it.
                    localFiles.Add(new FileRef2Path(ref2Bytes.DocId, tpdf));
                }

                LoadPDF(localFiles);
            }
            catch
            {
                // The load never started, so nothing else will release the lock.
                ReleaseLock();
                throw;
            }
        }

        public event Action<string, BitmapSource> SignatureFieldSigned;
        public event Action SignatureWindowOpened;
        /// <summary>
        /// A handler that returns true stops the built-in signing flow for that click. With no
        /// handler, the flow continues. With several handlers, only the last handler's return value
        /// counts.
        /// </summary>
        public event Func<string, bool> SignatureButtonClicked;
        public event Action<SigFieldInfo> OnSignatureFieldAdd;
        public event Action OnSignatureFieldAddCanceled;
        public event Action<string> OnSignatureFieldDeleted;
        public event Action<string> OnSignatureFieldCleared;

        /// <summary>
        /// Turns a user-placed placeholder into a signature field on the first page image whose
        /// on-screen bounds intersect it. Coordinates are canvas offsets from that image's top-left
        /// corner. For example, a 200x80 control at Left 120, Top 950 over a page image at Left 20,
        /// Top 900 gives X1 100, X2 300, Y1 50, Y2 130.
        /// </summary>
        private void SetSingleSignature(ContentControl contentControl)
        {
            try
            {
                SignaturePosition sigField = new SignaturePosition();
                Rect bounds = contentControl.TransformToAncestor(pnlViewer).TransformBounds(new Rect(0, 0, contentControl.Width, contentControl.Height));

                int imgPage = 0;
                foreach (int n in m_page2pic.Keys)
                {
                    Image pic = m_page2pic[n];
                    if (pic.TransformToAncestor(pnlViewer).TransformBounds(new Rect(0, 0, pic.ActualWidth, pic.ActualHeight)).IntersectsWith(bounds))
                    {
                        imgPage = n;
                        sigField.Y1 = Convert.ToSingle(Canvas.GetTop(contentControl)) - Convert.ToSingle(Canvas.GetTop(pic));
                        sigField.Y2 = Convert.ToSingle(Canvas.GetTop(contentControl) + contentControl.Height) - Convert.ToSingle(Canvas.GetTop(pic));
                        sigField.X1 = Convert.ToSingle(Canvas.GetLeft(contentControl)) - Convert.ToSingle(Canvas.GetLeft(pic));
                        sigField.X2 = Convert.ToSingle(Canvas.GetLeft(contentControl) + contentControl.Width) - Convert.ToSingle(Canvas.GetLeft(pic));
                        sigField.PicWidth = pic.ActualWidth;
                        sigField.PicHeight = pic.ActualHeight;
                        // The name is the configured prefix plus the first five hex digits of a
                        // new GUID.
                        sigField.Name = AppSettingsData.NewSignaturePrefix + Guid.NewGuid().ToString("N").Substring(0, 5);
                        sigField.IsNew = true;
                        
                        if (contentControl.Tag is NewSigFieldInfo newSigFieldInfo)
                        {
                            sigField.Description = newSigFieldInfo.Description;
                            sigField.Caption = newSigFieldInfo.Caption;
                        }

                        // The placeholder is removed only when a page matched.
                        pnlViewer.Children.Remove(contentControl);
                        break;
                    }
                }

                // imgPage stays 0 when no page intersects. In that case no field is created and
                // the placeholder stays on the panel.
                if (imgPage == 0)
                {
                    return;
                }

                sigField.Page = imgPage;
                SigButtonCreate(sigField);

                // Set the background for future signature window open
                if (contentControl.Content is Image sigImage && sigImage.Source is BitmapSource bitmapSource)
                {
                    byte[] image = bitmapSource.ToBufferPng();
                    if (image != null)
                    {
                        SetSignatureBackgroundForField(sigField.Name, image);
                    }
                }

                // The listener receives the name, coordinates, page and description, but not the
                // caption.
                OnSignatureFieldAdd?.Invoke(new SigFieldInfo()
                {
                    Name = sigField.Name,
                    X1 = sigField.X1,
                    Y1 = sigField.Y1,
                    X2 = sigField.X2,
                    Y2 = sigField.Y2,
                    Page = sigField.Page,
                    Description = sigField.Description
                });
            }
            catch (Exception exc)
            {
                log.Error(exc);
            }
        }

        /// <summary>
        /// Finds the first listed page whose image intersects the placeholder and measures the
        /// offsets against that image. It then creates one field per listed page at those same
        /// offsets, each with its own name, button and copy of the placeholder image. Returns true
        /// once a match has produced fields.
        /// </summary>
        private bool SetSignatureOnEveryPage(ContentControl contentControl, int[] pages)
        {
            bool changed = false;

            try
            {
                Rect bounds = contentControl.TransformToAncestor(pnlViewer).TransformBounds(new Rect(0, 0, contentControl.Width, contentControl.Height));

                foreach (int imgPg in pages)
                {
                    // A page number missing from m_page2pic throws KeyNotFoundException. The
                    // exception is logged and the placeholder is left on the panel.
                    Image pic = m_page2pic[imgPg];
                    if (pic.TransformToAncestor(pnlViewer).TransformBounds(new Rect(0, 0, pic.ActualWidth, pic.ActualHeight)).IntersectsWith(bounds))
                    {
                        float y1 = Convert.ToSingle(Canvas.GetTop(contentControl)) - Convert.ToSingle(Canvas.GetTop(pic));
                        float y2 = Convert.ToSingle(Canvas.GetTop(contentControl) + contentControl.Height) - Convert.ToSingle(Canvas.GetTop(pic));
                        float x1 = Convert.ToSingle(Canvas.GetLeft(contentControl)) - Convert.ToSingle(Canvas.GetLeft(pic));
                        float x2 = Convert.ToSingle(Canvas.GetLeft(contentControl) + contentControl.Width) - Convert.ToSingle(Canvas.GetLeft(pic));
                        changed = true;

                        // Create placeholder in target pages
                        foreach (int p in pages)
                        {
                            SignaturePosition sigField = new SignaturePosition()
                            {
                                Y1 = y1,
                                Y2 = y2,
                                X1 = x1,
                                X2 = x2,
                                PicWidth = pic.ActualWidth,
                                PicHeight = pic.ActualHeight,
                                Name = AppSettingsData.NewSignaturePrefix + Guid.NewGuid().ToString("N").Substring(0, 5),
                                IsNew = true,
                                Page = p
                            };

                            if (contentControl.Tag is NewSigFieldInfo newSigFieldInfo)
                            {
                                sigField.Description = newSigFieldInfo.Description;
                                sigField.Caption = newSigFieldInfo.Caption;
                            }

                            SigButtonCreate(sigField);

                            // Set the signature if available
                            if (contentControl.Content is Image sigImage && sigImage.Source is BitmapSource bitmapSource)
                            {
                                byte[] image = bitmapSource.ToBufferPng();
                                if (image != null)
                                {
                                    SetSignatureBackgroundForField(sigField.Name, image);
                                }
                            }

                            OnSignatureFieldAdd?.Invoke(new SigFieldInfo()
                            {
                                Name = sigField.Name,
                                X1 = sigField.X1,
                                Y1 = sigField.Y1,
                                X2 = sigField.X2,
                                Y2 = sigField.Y2,
                                Page = sigField.Page,
                                Description = sigField.Description
                            });
                        }
                        // The loop stops after the first match; otherwise fields would be created
                        // again for every intersecting page.
                        break;
                    }
                }
                // The placeholder is removed even when no page matched.
                pnlViewer.Children.Remove(contentControl);

            }
            catch (Exception exc)
            {
                log.Error(exc);
            }

            return changed;
        }

        /// <summary>
        /// A per-field background wins: it becomes the client's signature for this field ID and the
        /// server window's background. Otherwise the shared default goes to both windows, and if
        /// there is none, both are cleared. The returned source is null in the last case. The click
        /// handler uses it to paint the button after signing.
        /// </summary>
        private BitmapSource CreateSignatureBackgroundWindow(string sigName, Guid sigID)
        {
            BitmapSource bitmapSource = null;
            Bitmap background = _defaultSignatureBackground;
            
            if (_signature2background.ContainsKey(sigName))
            {
                background = _signature2background[sigName];
                
                bitmapSource = background.ToBitmapSource();
                
                m_clientSigWindow.SetSignatureForField(sigID, bitmapSource);
                m_serverSigWindow.SetSignatureBackground(bitmapSource);
            }
            else if (background != null)
            {
                bitmapSource = background.ToBitmapSource();
                
                m_clientSigWindow.SetSignatureBackground(bitmapSource);
                m_serverSigWindow.SetSignatureBackground(bitmapSource);
            }
            else
            {
                m_clientSigWindow.SetSignatureBackground(null);
                m_serverSigWindow.SetSignatureBackground(null);
            }

            return bitmapSource;
        }

        /// <summary>
        /// The button is found through the context menu's PlacementTarget. An image is swapped back
        /// to the InitialContent saved at signing time. On the client, the picture is removed and a
        /// placeholder is recreated at the button's current canvas rectangle. The stored image and
        /// bio data are then dropped, and listeners receive the field name.
        /// </summary>
        private void SigButtonMenuClearItemClick(object o, EventArgs a)
        {
            var clickedContextMenu = (((o as MenuItem).Parent) as ContextMenu).PlacementTarget;
            Button sigButton = clickedContextMenu as Button;

            var sigPos = sigButton.Tag as SignaturePosition;
            if (!(sigButton.Content is TextBlock)) {
                sigButton.Content = sigPos?.InitialContent;
            }

            if (sigPos != null) {
                var id = sigPos.ID;
                log.Debug($"Clearing signature for {id}");

                m_clientDocWindow.AddSigPicture(null, id, 0, 0, 0, 0);
                m_clientDocWindow.RemoveSigPlaceholder(id);

                var x = Canvas.GetLeft(sigButton);
                var y = Canvas.GetTop(sigButton);
                var w = sigButton.Width;
                var h = sigButton.Height;
                m_clientDocWindow.AddSigPlaceholder(id, x, y, w, h);

                sigPos.BioData = null;
                sigPos.BitmapImageSource = null;
                OnSignatureFieldCleared?.Invoke(sigPos.Name);

            }
        }

        private void SigButtonSetClick(Button sigButton)
        {
            sigButton.ContextMenu = new ContextMenu();
            // Will check for darling text from resources, Current Culture will contain current culture data
            MenuItem menuItem = new MenuItem() { Header = Properties.Resources.ResourceManager.GetString("CLEAR", System.Globalization.CultureInfo.CurrentCulture) };
            menuItem.Click += SigButtonMenuClearItemClick;
            sigButton.ContextMenu.Items.Add(menuItem);

            // A click on a read-only, blocked or host-handled field returns before any window
            // opens. Otherwise the server window is reset and given its background, the client
            // window is shown, and ShowDialog blocks until the user finishes.
            sigButton.Click += (o, e) =>
            {
                if(m_isReadonlySignature) // true => only show; version 3.5.3
                    return;
                
                var buttonTag = (o as Button).Tag as SignaturePosition;
                string sigName = buttonTag.Name;
                Guid sigID = buttonTag.ID;


                // Wait(0) takes the semaphore slot if it is free, without blocking, and its result
                // is not checked. The slot is released at the end of the handler only when the
                // count is 0.
                m_serverSigWindow.SigWindowInUse.Wait(0); // the buttons is dead until the user closes the window
                log.Debug($"Signature button clicked {sigID}, sigName: {sigName}");
                
                // A field whose name starts with any listed prefix, compared case-insensitively,
                // cannot be signed.
                if (_noSignFields.Any( s => sigName.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                {
                    log.Debug($"{sigName} is prevented from running - in the prevented field list");
                    return;
                }
                else
                {
                    if( SignatureButtonClicked?.Invoke(sigName) ?? false )
                        return;
                    
                    // Very first let hide full screen
                    if (!m_isAltMode)
                    {
                        ShowClientScreen();
                    }
                    m_clientSigWindow?.CleanSigWindow();

                    m_serverSigWindow.Hide();              // needed for repeated calls
                    m_serverSigWindow.Reset();             // this means that repeated calls always start empty
                    m_clientSigWindow?.ClientSigOpened();      // reset client signature window

                    // The background is chosen before the dialog opens. The returned source is
                    // reused below to paint the button.
                    BitmapSource backgroundImage = CreateSignatureBackgroundWindow(sigName, sigID);

                    // Shown once the dialog is up: ShowDialog disables the windows already open,
                    // and the local ink window is where the signer signs.
                    if (!m_isAltMode) 
                        Dispatcher.BeginInvoke(() => m_clientSigWindow?.Show(sigID));

                    SignatureWindowOpened?.Invoke();
                    
                    // Blocks here until the signature is done or cancelled, here or on the client.
                    m_serverSigWindow.ShowDialog();

                    log.Debug($"Signature dialog result for {sigID} is {m_serverSigWindow.SigResult}");
                    if (m_serverSigWindow.SigResult == DResult.OK)
                    {
                        // An OK result with no image closes the client window and leaves the field
                        // unchanged.
                        if (m_serverSigWindow.SigImage == null)
                        {
                            m_clientSigWindow?.ClientSigClosed();
                            return;
                        }

                        Image image = new Image();
                        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                        var renderOptions = m_serverSigWindow.SigImage;
                        image.Source = renderOptions;


                        // The field is found again by ID in m_sig2Button. First throws if no entry
                        // has that ID.
                        var sigField = m_sig2Button.First(a => a.Key.ID.Equals(sigID)).Key;
                        sigField.BitmapImageSource = m_serverSigWindow.SigImage;
                        sigField.BioData = m_serverSigWindow.SigBioData;

                        // The original TextBlock is saved only while it is still the content, so
                        // re-signing keeps the caption that Clear restores.
                        if (sigButton.Content is TextBlock) {
                            sigField.InitialContent = sigButton.Content;
                        }
                        sigButton.Content = image;
                        

                        if (backgroundImage != null)
                        {
                            ImageBrush imageBrush = new ImageBrush(backgroundImage)
                                {Stretch = Stretch.Uniform, TileMode = TileMode.None};
                            sigButton.Background = imageBrush;
                        }


                        log.Debug($"Sending image to client for: {sigID}");

                        // signature will be stamp on the |client| - usually the smart phone
                        m_clientDocWindow.AddSigPicture(m_serverSigWindow.SigImage, sigID, Canvas.GetLeft(sigButton), Canvas.GetTop(sigButton), sigButton.Width, sigButton.Height);

                        // trigger event
                        SignatureFieldSigned?.Invoke(sigField.Name, m_serverSigWindow.SigImage);
                    }

                    // The client signature window is closed for both OK and cancel results.
                    m_clientSigWindow.ClientSigClosed();
                    if (m_serverSigWindow.SigWindowInUse.CurrentCount == 0)
                    {
                        // Releasing only at count 0 avoids exceeding the semaphore's maximum. Any
                        // exception from Release is ignored.
                        try { m_serverSigWindow.SigWindowInUse.Release(); }
                        catch { }
                    }
                }
            };
        }

        public void SetSignatureForField(string field, byte[] imgBuffer)
        {
            // The bytes are decoded with ToBitmapImage, then passed to the name-based overload.
            SetSignatureForField(field, imgBuffer.ToBitmapImage());
        }

        /// <summary>
        /// Fills a field by name without opening any window. First throws InvalidOperationException
        /// when no field has that name. BioData is set to null, and unlike the click path no
        /// background brush is applied.
        /// </summary>
        public void SetSignatureForField(string field, BitmapSource bitmapSource)
        {
            var signatureButton = m_sig2Button.First(a => a.Key.Name == field);
            var sigField = signatureButton.Key;
            var sigButton = signatureButton.Value;
 
            sigField.BitmapImageSource = bitmapSource;
            sigField.BioData = null;
            Image image = new Image();
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var renderOptions = sigField.BitmapImageSource;
            image.Source = renderOptions;

            if (sigButton.Content is TextBlock) {
                sigField.InitialContent = sigButton.Content;
            }
            sigButton.Content = image;

            log.Debug($"Setting signature image for {sigField.ID}");
            // signature will be stamp on the |client| - usually the smart phone
            m_clientDocWindow.AddSigPicture(sigField.BitmapImageSource, sigField.ID, Canvas.GetLeft(sigButton), Canvas.GetTop(sigButton), sigButton.Width, sigButton.Height);
        }

        /// <summary>
        /// A null image clears the default background in the PDF service and the client document
        /// window. Otherwise the image is decoded with GDI+ and sent only to the client document
        /// window. In both cases, every button whose field has no signature image is repainted or
        /// cleared. An image that cannot be decoded makes FromStream throw; the error is logged and
        /// false is returned.
        /// </summary>
        public bool SetSignatureBackground(byte[] image)
        {
            try
            {
                BitmapSource bitmapSource = null;

                if (image == null)
                {
                    _defaultSignatureBackground = null;
                    
                    pdf2ImgService.SetSignatureBackground(null);
                    m_clientDocWindow.SetSignatureBackground(null);                    
                }
                else
                {
                    // The stream is not disposed because GDI+ Image.FromStream needs it open for
                    // the whole life of the bitmap, which is kept and drawn again later.
                    MemoryStream ms = new MemoryStream(image);
                    {
                        _defaultSignatureBackground = 
                            (Bitmap)System.Drawing.Image.FromStream(ms);

                        bitmapSource = _defaultSignatureBackground.ToBitmapSource();

                        m_clientDocWindow.SetSignatureBackground(bitmapSource);
                    }
                }

                // Buttons already holding a signature keep their current background.
                foreach (Button button in m_sig2Button.Where(a => a.Key.BitmapImageSource == null).Select(a => a.Value))
                {
                    if (bitmapSource != null)
                    {
                        ImageBrush imageBrush = new ImageBrush(bitmapSource) { Stretch = Stretch.Uniform, TileMode = TileMode.None };
                        button.Background = imageBrush;
                    }
                    else
                    {
                        button.ClearValue(BackgroundProperty);
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return false;
        }
    }
}
