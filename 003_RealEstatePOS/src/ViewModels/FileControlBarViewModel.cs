/*
 * A toolbar view model that loads PDFs into the workspace, saves them one by one or as a zip,
 * prints them, and runs a background auto-backup timer. It talks to the rest of the app only
 * through WeakReferenceMessenger: it sends requests such as LoadFileMsg, SaveFileMsg and
 * GetDocumentMsg, and it receives state messages that set its observable flags. Those flags
 * (IsLoaded, IsDesignMode, IsBusy) drive the CanExecute of the generated commands.
 * lastModifiedTime and backupCreated are shared between the UI thread and the auto-save thread.
 * While loading, a file goes through these steps in order: read, signature-field detection or
 * placeholder conversion, page and signature limits, optional participant parts, and finally the
 * LoadFileMsg.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using PDFSigningApp;
using PDFSigningApp.Classes;
using log4net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using iTextSharp.text.pdf;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Linq;
using RealEstatePOS.ViewModels.Messages;
using Microsoft.Win32;
using RealEstatePOS.Classes;
using RealEstatePOS.ViewModels.Messages.UI;
using RealEstatePOS.Controls;
using RealEstatePOS.ViewModels.Messages.Document;
using RealEstatePOS.IOC;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using RealEstatePOS.Models;
using RealEstatePOS.ViewModels.Messages.Signatures;
using RealEstatePOS.Classes.Constants;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Reactive.Linq;
using Path = System.IO.Path;
using Constants = RealEstatePOS.Classes.Constants;

namespace RealEstatePOS.ViewModels
{
    internal partial class FileControlBarViewModel : ObservableRecipient, 
        IRecipient<DocumentLoadedMsg>,
        IRecipient<SigningStateMsg>,
        IRecipient<DocModifiedMsg>,
        IRecipient<BusyEventMsg>,
        IRecipient<BusyProgressMsg>,
        IRecipient<TabletConnectedMsg>
        
    {
        private readonly ILog log = LogManager.GetLogger("FileControlBarViewModel");
        /// <summary>
        /// Filled in the constructor. LoadFile compares its fileType argument against the first
        /// entry's literal, so that text and the comparison must stay identical.
        /// </summary>
        public ObservableCollection<string> DocumentTypes { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// SaveFile treats the third entry's literal as the zip path and forwards any other value
        /// unchanged inside a SaveFileMsg.
        /// </summary>
        public ObservableCollection<string> SaveMethods { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// Set to the current time only when a DocModifiedMsg with Value true arrives. The
        /// auto-save thread measures its delay from this value.
        /// </summary>
        DateTime lastModifiedTime = DateTime.Now;     

        /// <summary>
        /// Stops the auto-save thread from sending repeated backups for the same edit. Set when a
        /// backup is requested and cleared on the next modification.
        /// </summary>
        bool backupCreated = false;
        /// <summary>
        /// A plain Subject keeps no history, so an awaiting LoadFile sees only TabletConnectedMsg
        /// values that arrive after it starts waiting.
        /// </summary>
        private readonly ISubject<TabletConnectedMsg> _tabletConnectedEvents = new Subject<TabletConnectedMsg>();

        [ObservableProperty]
        private bool _IsModified = false;
        
        /// <summary>
        /// A change here re-evaluates the Print and Save commands through CanPrintOrSave.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(
            nameof(PrintFileCommand),
            nameof(SaveFileCommand))]
        private bool _IsLoaded = false;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(
            nameof(PrintFileCommand),
            nameof(SaveFileCommand))]
        private bool _IsDesignMode = true;
        
        [ObservableProperty]
        private bool _IsSigningMode;

        [ObservableProperty]
        private string _BusyProgressMsg;

        /// <summary>
        /// A change here re-evaluates every command, because both IsReady and CanPrintOrSave depend
        /// on it.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(
            nameof(LoadFileCommand),
            nameof(PrintFileCommand),
            nameof(ShowSettingsCommand),            
            nameof(SaveFileCommand))]
        private bool _IsBusy;

        private readonly IConfigService _configService = DIContainer.Instance.Value.Resolve<IConfigService>();
        private readonly IAppStateService _appStateService = DIContainer.Instance.Value.Resolve<IAppStateService>();
        Thread _autoSaveThread = null;
        /// <summary>
        /// Signalled to end the running auto-save loop. Each new loop resets it when it starts.
        /// </summary>
        readonly ManualResetEvent _stopAutoSaveThread = new ManualResetEvent(false);

        public FileControlBarViewModel()
        {
            // RegisterAll subscribes every IRecipient interface on the default channel. The next
            // line adds TabletConnectedMsg on the "manager" channel as well, so either sender
            // reaches Receive(TabletConnectedMsg).
            WeakReferenceMessenger.Default.RegisterAll(this);
            WeakReferenceMessenger.Default.Register<TabletConnectedMsg, string>(this, "manager");
            
            DocumentTypes.Add("הסכם מכר");
            DocumentTypes.Add("אחר");

            SaveMethods.Add("שמור");
            SaveMethods.Add("שמור בשם");
            SaveMethods.Add("שמירה מרובה");
            
        }

        /// <summary>
        /// These limits are checked in LoadFile against PdfReader page and signature counts. The
        /// signature limit is checked again after participant parts are added.
        /// </summary>
        const int MAX_SIGNATURE_NUMBER = 1000;
        const int MAX_DOCUMENT_PAGES = 250;

        /// <summary>
        /// A side channel for LoadFile. UpdateFieldNames is handed to WFController as a callback
        /// and cannot report a cancellation any other way.
        /// </summary>
        bool UpdateFieldNamesSucceded { get; set; }
        private string CurrentFileName { get; set; }
        /// <summary>
        /// Matches placeholder field positions to participants by ID and renames each matched
        /// position. IDs that are not yet known are offered in a dialog. It returns the same list,
        /// renamed, or emptied if the dialog is cancelled.
        /// </summary>
        List<FieldPositionBase> UpdateFieldNames(List<FieldPositionBase> positions)
        {
            // Reset to true on every call, so a cancellation from an earlier file does not carry
            // over.
            UpdateFieldNamesSucceded = true;

            // Every unique position name that matches no current participant IdNumber becomes a
            // new SignerInfo, preset as a buyer with the ID auth type, for the user to complete.
            var signers = positions
                .Distinct(new FieldPositionComparer())
                .Where(p => !_appStateService.CurrentParticipants.Participants.Any(s => s.IdNumber == p.Name))
                .Select(p => new SignerInfo()
                {
                    IdNumber = p.Name,
                    SignerType = Constants.SignerType.BUYER,
                    AuthType = "תעודת זהות",
                }).ToArray();

            IEnumerable<SignerInfo> allSigners = _appStateService.CurrentParticipants.Participants;
                
            if (signers.Any())
            {
                // This runs inside Task.Run from LoadFile, so the dialog has to be marshalled onto
                // the UI thread, and Invoke blocks until the dialog closes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var uiParticipants = new RealEstatePOS.Controls.UpdateSignersDialog();
                    uiParticipants.Title += " " + CurrentFileName;
                    var ctx = uiParticipants.DataContext as UpdateParticipantsViewModel;
                    foreach (var s in signers)
                    {
                        ctx.Signers.Add(s);
                    }
                    uiParticipants.ShowDialog();
                    // On cancel the positions list is cleared, so the rename loop below has
                    // nothing to do and LoadFile returns early after checking the flag.
                    if (!(uiParticipants.DialogResult == true))
                    {
                        UpdateFieldNamesSucceded = false;
                        positions.Clear();
                    }
                    else 
                    {
                        // Adds whatever Signers the dialog left, including any edits the user
                        // made, to the known participants.
                        allSigners = allSigners.Concat(ctx.Signers);
                    }
                });
            }

            // Replaces the shared participant list, so later files loaded in the same session
            // treat these IDs as known.
            _appStateService.CurrentParticipants = new ParticipantsInfo()
            {
                Participants = allSigners.ToArray()
            };
  
            // Positions whose ID still matches no signer keep their original name.
            foreach (var position in positions)
            {
                var found = allSigners.FirstOrDefault(s => s.IdNumber == position.Name);
                if (found != null)
                {
                    // The name encodes the role, full name, ID and a 5-character GUID fragment.
                    // For example, a buyer with ID 123 becomes "b_<FullName>_123_1a2b3", and the
                    // fragment keeps repeated placeholders for one person distinct.
                    position.Name = (found.SignerType == Constants.SignerType.BUYER ? "b" : "s")
                       + "_" + found.FullName + "_" + found.IdNumber + "_" + Guid.NewGuid().ToString("N").Substring(0, 5);
                    position.Caption = found.AuthType;
                    position.Description = found.FullName;
                }
            }

            return positions;
        }
        
        /// <summary>
        /// The thread body. The argument is the delay in minutes, boxed as an int by Thread.Start.
        /// </summary>
        void AutoSaveProcess(object o)
        {
            int minutes = (int)o;

            // Undoes the Set from SetupAutoSaveProcess, which ended the previous loop, so this
            // loop can run.
            _stopAutoSaveThread.Reset();

            // Polls every 5 seconds. WaitOne returns true only once the event is set, and that
            // ends the loop.
            while (!_stopAutoSaveThread.WaitOne(TimeSpan.FromSeconds(5.0)))
            {
                // A backup is considered only while a document is loaded, nothing is busy, design
                // mode is on, there are unsaved changes and no backup has been sent since the last
                // change.
                if (!(IsLoaded && IsReady && IsDesignMode && IsModified && !backupCreated))
                    continue;

                // With a delay of 10 and an edit at 12:00, the first poll after 12:10 sends the
                // backup. With a delay of 0 it fires on the first poll after any change.
                if (DateTime.Now > lastModifiedTime.AddMinutes(minutes))
                {
                    backupCreated = true;
                    WeakReferenceMessenger.Default.Send(new SaveFileMsg("שמור גיבוי"));
                }
                
            }

            log.Debug("Exit auto save thread...");
        }

        
        
        /// <summary>
        /// Called from LoadFile, so each load restarts the timer with the current configuration. If
        /// auto-backup is off, the old loop is only stopped.
        /// </summary>
        void SetupAutoSaveProcess()
        {
            //stop any running auto save thread
            _stopAutoSaveThread.Set();

            if (_configService.ReadBool("AutoSaveBackup", false))
            {
                int time = _configService.ReadInt("AutoSaveBackupTime", 0);
                // A background thread, so it does not keep the process alive on exit.
                _autoSaveThread = new Thread(AutoSaveProcess)
                {
                    IsBackground = true
                };                
                _autoSaveThread.Start(time);
            }
        }
        
        /// <summary>
        /// Disabled while IsBusy is true. fileType is one of the DocumentTypes strings.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsReady))]
        private async void LoadFile(string fileType)
        {
            // IsLoaded is dropped at once, which disables Print and Save during the load. Every
            // early exit below restores the saved value.
            var originalState = IsLoaded;
            IsLoaded = false;
            
            SetupAutoSaveProcess();

            // The unsaved-changes prompt appears only in single-tablet mode.
            if (_appStateService.CurrentWorkingMode == Constants.WorkingMode.SingleTablet && IsModified)
            {
                var res = MessageBoxWarning.ShowDialog("קובץ שונה, האם להמשיך בכל זאת?");

                if (res == false)
                {                   
                    IsLoaded = originalState;
                    return;
                }
            }

            // Several files can be selected only in multi-document mode.
            var ofd = new OpenFileDialog
            {
                Filter = "PDF files *.pdf|*.pdf",
                Multiselect = (_appStateService.CurrentWorkingMode == Constants.WorkingMode.MultiDocument)
            };

            if (!(ofd.ShowDialog() == true))
            {
                IsLoaded = originalState;
                return;
            }

            var fileNames = ofd.FileNames;
            // All selected files are checked before any is loaded, so a single duplicate cancels
            // the whole batch. The check awaits the response to the request message.
            foreach (var fileName in fileNames)
            {
                var found = await WeakReferenceMessenger.Default.Send(new IsFileLoadedMsg(fileName));

                if (found)
                {
                    MessageBox.Show($"המסמך: {Path.GetFileNameWithoutExtension(fileName)} כבר טעון",
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.RtlReading);

                    IsLoaded = originalState;
                    return;
                }                
            }

            // Failures of a single file use continue or return depending on the step. A read
            // failure or an exception during signature detection skips to the next file, while the
            // limit checks and dialog cancels end the whole batch.
            foreach (string fileName in ofd.FileNames)
            {
                log.Debug("Loading file: " + fileName);
                CurrentFileName = Path.GetFileNameWithoutExtension(fileName);

                // ReadFile returns null when both of its read attempts fail.
                var document = await ReadFile(fileName);

                if (null == document)
                {
                    MessageBox.Show($"לא ניתן לפתוח את הקובץ: {fileName}");
                    IsLoaded = originalState;
                    continue;
                }

                // Busy must be sent before the progress text, because Receive(BusyEventMsg) clears
                // BusyProgressMsg when busy starts.
                WeakReferenceMessenger.Default.Send(new BusyEventMsg(true));
                WeakReferenceMessenger.Default.Send(new BusyProgressMsg("מחפש שדות חיתום..."));

                try
                {
                    var signatures = await Task.Run(() =>
                    {
                        return WFController.SGetSignatureFieldNames(document, false).Any();
                    });

                    // Only a PDF with no existing signature fields goes through placeholder
                    // conversion.
                    if (!signatures)
                    {
                        document = await Task.Run(() =>
                        {
                            // The pattern matches text between "##" markers that holds 1 to 10
                            // digits with up to 3 other characters on each side, such as
                            // "##123##". UpdateFieldNames is passed as the callback for the
                            // matched positions.
                            return WFController.SSetPDFSignaturesFromPlaceholders(document,
                                new[]
                                {
                                        "##.{0,3}?([0-9]{1,10}).{0,3}##"
                                },
                                new[] { "##" },
                                new[] { "##" },
                                UpdateFieldNames);
                        });

                        // False means the participants dialog was cancelled, and the batch stops.
                        if (!UpdateFieldNamesSucceded)
                        {
                            IsLoaded = originalState;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that is not a readable PDF is reported and skipped, as an unreadable
                    // file is.
                    log.Error(ex);
                    MessageBox.Show($"לא ניתן לפתוח את הקובץ: {fileName}");
                    IsLoaded = originalState;
                    continue;
                }
                finally
                {
                    // Busy is cleared on success, on failure and on the early return alike.
                    WeakReferenceMessenger.Default.Send(new BusyEventMsg(false));
                }
                 
                // Stays 0 for other document types, and also when the participant block below
                // throws.
                int totalParticipants = 0;
                
                var reader = new PdfReader(document);
                // Up to 250 pages and up to 1000 signatures are accepted.
                if (reader.NumberOfPages > MAX_DOCUMENT_PAGES)
                {
                    MessageBox.Show($"המסמך: {Path.GetFileNameWithoutExtension(fileName)} לא עומד בדרישות התוכנה של עד {MAX_DOCUMENT_PAGES} עמודים",
                       "",
                       MessageBoxButton.OK,
                       MessageBoxImage.Warning,
                       MessageBoxResult.OK,
                       MessageBoxOptions.RtlReading);

                    IsLoaded = originalState;
                    return;
                }

                if (reader.AcroFields.GetSignatureNames().Count > MAX_SIGNATURE_NUMBER)
                {
                    MessageBox.Show($"המסמך: {Path.GetFileNameWithoutExtension(fileName)} לא עומד בדרישות התוכנה של עד {MAX_SIGNATURE_NUMBER} חתימות",
                       "",
                       MessageBoxButton.OK,
                       MessageBoxImage.Warning,
                       MessageBoxResult.OK,
                       MessageBoxOptions.RtlReading);

                    IsLoaded = originalState;
                    return;
                }

                if (fileType == "הסכם מכר")
                {
                    try
                    {
                        // A PDF without an AcroForm is treated as having no fields, so the prompt
                        // below is shown.
                        var fields = reader.AcroForm == null ? new List<PrAcroForm.FieldInformation>() : reader.AcroForm.Fields.Cast<PrAcroForm.FieldInformation>().ToList();

                        // The presence of "txt_val_day_0" is taken to mean the participant parts
                        // already exist.
                        if (reader.AcroForm == null || !fields.Any(f => f.Name.Equals("txt_val_day_0")))
                        {
                            // Asks for a participant count, defaulting to 4. Cancelling ends the
                            // batch.
                            var msgBoxInput = new MessageBoxNumericInput()
                            {
                                Text = "אנא הזן מספר משתתפים בהסכם",
                                Value = 4,
                                Title = CurrentFileName
                            };

                            if (!(msgBoxInput.ShowDialog() == true))
                            {
                                IsLoaded = originalState;
                                return;
                            }

                            totalParticipants = msgBoxInput.Value;

                            document = await Task.Run(() =>
                            {
                                return RealEstatePOS.Classes.PdfIdentificationParts.AddParts(reader, msgBoxInput.Value);
                            });

                            // The document bytes changed, so the reader is rebuilt and the
                            // signature limit checked again on the expanded file.
                            reader = new PdfReader(document);
                            if (reader.AcroFields.GetSignatureNames().Count > MAX_SIGNATURE_NUMBER)
                            {
                                MessageBox.Show($"המסמך: {Path.GetFileNameWithoutExtension(fileName)} לא עומד בדרישות התוכנה של עד {MAX_SIGNATURE_NUMBER} חתימות",
                                   "",
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Warning,
                                   MessageBoxResult.OK,
                                   MessageBoxOptions.RtlReading);

                                IsLoaded = originalState;
                                return;
                            }
                        }
                        else
                        {
                            //check existing field names
                            totalParticipants = fields.Count(f => f.Name.StartsWith("txt_val_day_"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors here are only logged, and the file still loads with the
                        // totalParticipants reached so far.
                        log.Error($"{ex}");                        
                    }
                }
                
                WeakReferenceMessenger.Default.Send(new LoadFileMsg(document)
                {
                    FileType = fileType,
                    FilePath = fileName,
                    TotalParticipants = totalParticipants
                });

                // In multi-tablet mode the modified flag is reset after each file. In other modes
                // each further file waits for the next TabletConnectedMsg before loading.
                if (_appStateService.CurrentWorkingMode == Constants.WorkingMode.MultiTablet)
                {
                    IsModified = false;
                }
                else
                {
                    await _tabletConnectedEvents.FirstOrDefaultAsync();
                }                
            }
        }

        [RelayCommand(CanExecute = nameof(IsReady))]
        void ShowSettings()
        {
            ControlSwitcher.SwitchTo_HomePage_Control();
        }
        /// <summary>
        /// The CanExecute for LoadFile and ShowSettings.
        /// </summary>
        bool IsReady => !IsBusy;


        /// <summary>
        /// Reads the whole file into a byte array. It tries a shared-read stream first and then
        /// File.ReadAllBytes, and returns null if both throw.
        /// </summary>
        private async Task<byte[]> ReadFile(string fileName)
        {
            byte[] document = null;
            
            try
            {
                //this read method doesn't cause an exception when fir is in use
                using FileStream s = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

                // The buffer is sized from the stream length, and the read asks for that many
                // bytes.
                document = new byte[s.Length];
                await s.ReadAsync(document, 0, (int)s.Length);
                return document;
            }
            catch (Exception ex)
            {
                log.Error("", ex);
            }
            
            try
            {
                log.Debug("Trying to read file with sync method");
                document = File.ReadAllBytes(fileName);
            }
            catch (Exception ex)
            {
                log.Error("", ex);
            }

            return document;
        }

        /// <summary>
        /// Enabled only under CanPrintOrSave. saveMethod is one of the SaveMethods strings.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrintOrSave))]
        async void SaveFile(string saveMethod)
        {
            if (saveMethod == "שמירה מרובה")
            {
                var saveZipDlg = new SaveFileDialog()
                {
                    Filter = "Zip files *.zip|*.zip"
                };

                if (!(saveZipDlg.ShowDialog() == true))
                    return;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The busy flag is raised through the dispatcher so the Receive handlers run
                    // on the UI thread.
                    WeakReferenceMessenger.Default.Send(new BusyEventMsg(true));
                });

                // A collection request: each registered document holder can reply, and the awaited
                // result is every reply with its file path and bytes.
                var msg = WeakReferenceMessenger.Default.Send<GetDocumentMsg>(new GetDocumentMsg());
                var documents = await msg.GetResponsesAsync();

                // Entries are named by file name alone, so C:\a\x.pdf and C:\b\x.pdf would
                // collide. Such a set is refused and no zip is written.
                if (documents.Select(r => Path.GetFileName(r.FilePath)).Distinct().Count() != documents.Count)
                {
                    MessageBox.Show("קיימת כפילות בשמות קבצים");
                }
                else
                {
                    try
                    {
                        // The old file is removed first because ZipFile.Open in Create mode does
                        // not overwrite an existing file.
                        if (File.Exists(saveZipDlg.FileName))
                        {
                            File.Delete(saveZipDlg.FileName);
                        }

                        using (var archive = ZipFile.Open(saveZipDlg.FileName, ZipArchiveMode.Create))
                        {
                            foreach (var document in documents)
                            {
                                // Each entry is written from the document's current bytes, not
                                // from the file on disk.
                                var entry = archive.CreateEntry(Path.GetFileName(document.FilePath), CompressionLevel.Optimal);
                                using (var stream = entry.Open())
                                {
                                    stream.Write(document.Document, 0, document.Document.Length);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error($"{ex}");
                        MessageBox.Show($"נכשל ביצירת קובץ ארכיב");
                    }                    
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    WeakReferenceMessenger.Default.Send(new BusyEventMsg(false));
                });
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new SaveFileMsg(saveMethod));
            }          
        }
        
        [RelayCommand(CanExecute = nameof(CanPrintOrSave))]
        void PrintFile()
        {
            WeakReferenceMessenger.Default.Send(new PrintFileMsg(true));
        }

        /// <summary>
        /// Printing and saving need a loaded document in design mode with nothing busy.
        /// </summary>
        bool CanPrintOrSave() => IsDesignMode && IsLoaded && IsReady;
        
        public void Receive(DocumentLoadedMsg message)
        {
            IsLoaded = message.Value;
        }

        public void Receive(SigningStateMsg message)
        {
            // Signing mode and design mode are always opposite, so signing disables Print and
            // Save.
            IsDesignMode = !message.Value;
            IsSigningMode = message.Value;
        }

        public void Receive(DocModifiedMsg message)
        {
            // Only a modification restarts the backup timer. A false value, such as one sent after
            // saving, leaves the timer and backup flag alone.
            if (message.Value)
            {
                backupCreated = false;
                lastModifiedTime = DateTime.Now;                
            }
            // The path is recorded on every message, whatever its value. TryAdd leaves an entry
            // for a path that is already listed unchanged.
            _appStateService.ModifiedFiles.TryAdd(message.FilePath, message.FilePath);
            IsModified = message.Value;
        }
        
        public void Receive(BusyEventMsg message)
        {
            // Changing IsBusy re-evaluates every command's CanExecute.
            IsBusy = message.Value;
            if (IsBusy == true)
            {
                // Clears the progress text from the previous operation whenever a new busy period
                // starts.
                BusyProgressMsg = "";
            }
        }
        public void Receive(BusyProgressMsg message)
        {
            BusyProgressMsg = message.Value;
        }

        public void Receive(TabletConnectedMsg message)
        {
            // Forwards the message to the subject, which releases any LoadFile waiting on
            // FirstOrDefaultAsync.
            _tabletConnectedEvents.OnNext(message);
        }
    }
}
