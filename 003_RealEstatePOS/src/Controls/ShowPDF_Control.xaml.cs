/*
 * Hosts one PDFSigningApp Controller per tab and connects it to the rest of the app through
 * WeakReferenceMessenger. LoadTabs builds the tabs from configuration, InitConnectionMsg connects
 * each tab's tablet, and LoadFileMsg fills a tab. The Controller events wired in Hook are turned
 * back into DocumentLoadedMsg, DocModifiedMsg and TabletConnectedMsg. Saving, backup and lawyer
 * signing all read a tab's bytes through Document, which first reapplies each participant's
 * certificate to the matching signature fields. _tabs and the TabControl's items are always
 * appended and cleared together, so a tab's index in _tabs is the TabItemId sent out. In
 * multi-document mode every tab uses the first configured tablet, and only the selected tab keeps
 * its connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using PDFSigningApp;
using PDFSigningApp.Interfaces;
using PDFSigningApp.Primitives;
using RealEstatePOS.Classes;
using RealEstatePOS.Classes.Constants;
using RealEstatePOS.IOC;
using RealEstatePOS.Models;
using RealEstatePOS.ViewModels.Messages;
using RealEstatePOS.ViewModels.Messages.Document;
using RealEstatePOS.ViewModels.Messages.Signatures;
using RealEstatePOS.ViewModels.Messages.UI;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using Path = System.IO.Path;

namespace RealEstatePOS.Controls
{
    /// <summary>
    /// The document workspace: a tab per tablet (per document in multi-document mode), each with a
    /// PDFSigningApp Controller. It answers the file bar's messages and reports what happens in
    /// the tabs.
    /// </summary>
    public partial class ShowPDF_Control : UserControl,
        IRecipient<LoadFileMsg>,
        IRecipient<IsFileLoadedMsg>,
        IRecipient<SaveFileMsg>,
        IRecipient<GetDocumentMsg>,
        IRecipient<PrintFileMsg>,
        IRecipient<InitConnectionMsg>,
        IRecipient<LoadSignatureStatusMsg>,
        IRecipient<SignLawyerMsg>
    {
        /// <summary>The password of the signers' PKCS#12 certificates (CertificateGenerator).</summary>
        private const string SIGNER_CERTIFICATE_PASSWORD = "123456";
        /// <summary>Over USB the tablet is reached through the adb forward of 5038 to its 8777.</summary>
        private const string USB_PORT = "5038";
        private static readonly ILog log = LogManager.GetLogger(nameof(ShowPDF_Control));

        /// <summary>
        /// Both services are resolved when the control is constructed, so the container must be
        /// ready before the XAML creates this control.
        /// </summary>
        private readonly IConfigService _configService = DIContainer.Instance.Value.Resolve<IConfigService>();
        private readonly IAppStateService _appStateService = DIContainer.Instance.Value.Resolve<IAppStateService>();
        /// <summary>
        /// Owns the Controllers; LoadTabs is where the old ones drop their tablet and unload their
        /// document before being discarded.
        /// </summary>
        private readonly List<DocumentTab> _tabs = new List<DocumentTab>();
        private List<WifiDeviceInfo> _tablets = new List<WifiDeviceInfo>();
        /// <summary>
        /// True unless ConnectionType is exactly WIFI. It is set in LoadTabs and used by Init to
        /// choose between the port forward and a direct address.
        /// </summary>
        private bool _usb;
        /// <summary>
        /// The signer last chosen in AddSignature_Click, read by the OnSignatureFieldAdd handler.
        /// Nothing here clears it, so every later field addition also gets this signer's
        /// certificate.
        /// </summary>
        private SignerInfo _newSignatureSigner;

        /// <summary>One tab: its Controller, its tablet and the document loaded in it.</summary>
        private class DocumentTab
        {
            public TabItem Item;
            public Controller Controller;
            public WifiDeviceInfo Tablet;
            public Ellipse Status;
            public TextBlock Title;
            /// <summary>
            /// Used as the key in ModifiedFiles and in DocModifiedMsg. Save As replaces it with the
            /// new path.
            /// </summary>
            public string FilePath;
            public string FileType;
            /// <summary>
            /// Passed with FileType to PdfIdentificationParts.SignLawyer when the lawyer signs.
            /// </summary>
            public int TotalParticipants;
            /// <summary>
            /// Set only by OnDocumentLoaded and cleared just before LoadPDF, so a tab counts as
            /// loaded only once its Controller reports the document.
            /// </summary>
            public bool IsLoaded;
            public bool IsConnected;
        }

        public ShowPDF_Control()
        {
            InitializeComponent();
            // RegisterAll subscribes every IRecipient<T> this class implements. The weak messenger
            // does not keep the control alive.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not one of _tabs.
        /// </summary>
        private DocumentTab Selected => _tabs.FirstOrDefault(t => t.Item == tabs.SelectedItem);

        private bool MultiDocument => _appStateService.CurrentWorkingMode == WorkingMode.MultiDocument;

        /// <summary>
        /// Makes the tabs anew from the ConnectionType and Tablets settings: over USB one tablet,
        /// over Wi-Fi the checked ones; in multi-document mode the tabs come with the documents.
        /// </summary>
        public void LoadTabs()
        {
            foreach (var tab in _tabs)
            {
                // The old tab lets its tablet go, so the new tabs can connect.
                tab.Controller.Init(ClientModeEnum.Local, false, null, null);
                tab.Controller.UnloadPDF();
            }
            _tabs.Clear();
            tabs.Items.Clear();
            // Any value but WIFI means USB.
            _usb = _configService.ReadString(ConfigConstants.ConnectionType) != "WIFI";
            // Tablets holds a JSON list of WifiDeviceInfo; a JSON null gives an empty list.
            _tablets = _usb
                ? new List<WifiDeviceInfo> { new WifiDeviceInfo { Name = "USB", IP = "127.0.0.1" } }
                : JsonConvert.DeserializeObject<List<WifiDeviceInfo>>(_configService.ReadString(ConfigConstants.Tablets)) ?? new List<WifiDeviceInfo>();
            // In multi-document mode no tab is made here and the working mode is left alone;
            // Receive(LoadFileMsg) adds a tab per document.
            if (MultiDocument)
                return;
            // For example, two checked tablets give MultiTablet and two tabs, while one tablet, or
            // USB, gives SingleTablet.
            _appStateService.CurrentWorkingMode = _tablets.Count > 1 ? WorkingMode.MultiTablet : WorkingMode.SingleTablet;
            foreach (var tablet in _tablets)
                AddTab(tablet, tablet.Name);
            tabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a TabItem whose header holds a status dot (red until connected) and the title,
        /// and whose content is the new Controller. It wires the events and appends the tab to both
        /// lists. The tablet is not connected here; Init does that.
        /// </summary>
        private DocumentTab AddTab(WifiDeviceInfo tablet, string title)
        {
            var tab = new DocumentTab
            {
                Controller = new Controller { FlowDirection = FlowDirection.LeftToRight },
                Tablet = tablet,
                Status = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 5, 0), Fill = Brushes.Red },
                Title = new TextBlock { Text = title }
            };
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(tab.Status);
            header.Children.Add(tab.Title);
            tab.Item = new TabItem { Header = header, Content = tab.Controller };
            Hook(tab);
            _tabs.Add(tab);
            tabs.Items.Add(tab.Item);
            return tab;
        }

        /// <summary>The Controller's events become the workspace's messages and counters.</summary>
        private void Hook(DocumentTab tab)
        {
            var controller = tab.Controller;
            // Every load result, success or failure, marks the file unmodified, re-announces the
            // tab's connection and refreshes the counters. Certificates are applied only when the
            // load worked.
            controller.OnDocumentLoaded += loaded =>
            {
                tab.IsLoaded = loaded;
                if (loaded)
                    ApplyCertificates(tab);
                WeakReferenceMessenger.Default.Send(new DocumentLoadedMsg(loaded));
                WeakReferenceMessenger.Default.Send(new DocModifiedMsg(false, tab.FilePath));
                // TabItemId is the tab's position in _tabs, and DeviceSerial carries the tablet's
                // address.
                WeakReferenceMessenger.Default.Send(new TabletConnectedMsg(tab.IsConnected) { TabItemId = _tabs.IndexOf(tab), DeviceSerial = tab.Tablet?.IP });
                ShowCounters();
            };
            controller.OnConnection += () => Connected(tab, true);
            controller.OnDisconnected += () => Connected(tab, false);
            // Signing, clearing or deleting a signature field, or changing a text or checkbox
            // value, marks the file modified and refreshes the counters.
            controller.SignatureFieldSigned += (name, image) => Modified(tab);
            controller.OnSignatureFieldCleared += name => Modified(tab);
            controller.OnSignatureFieldDeleted += name => Modified(tab);
            controller.OnTextFieldValueChanged += (name, value) => Modified(tab);
            controller.OnCheckBoxFieldValueChanged += (name, value) => Modified(tab);
            controller.OnSignatureFieldAdd += info =>
            {
                // A field added for a signer gets that signer's certificate.
                if (_newSignatureSigner?.Certificate != null)
                    controller.SetSigningCertificate(_newSignatureSigner.Certificate, SIGNER_CERTIFICATE_PASSWORD, info.Name);
                Modified(tab);
            };
        }

        /// <summary>
        /// Records the state, turns the dot green or red, and tells listeners which tab and which
        /// tablet address changed.
        /// </summary>
        private void Connected(DocumentTab tab, bool connected)
        {
            tab.IsConnected = connected;
            tab.Status.Fill = connected ? Brushes.Green : Brushes.Red;
            WeakReferenceMessenger.Default.Send(new TabletConnectedMsg(connected) { TabItemId = _tabs.IndexOf(tab), DeviceSerial = tab.Tablet?.IP });
        }

        private void Modified(DocumentTab tab)
        {
            WeakReferenceMessenger.Default.Send(new DocModifiedMsg(true, tab.FilePath));
            ShowCounters();
        }

        /// <summary>Each signer's fields (named ..._id_...) are signed with that signer's certificate.</summary>
        private void ApplyCertificates(DocumentTab tab)
        {
            // A field belongs to a participant when its name contains _IdNumber_. For example, id
            // 123 matches s_X_123_2 but not s_X_1234_2. Participants without a certificate are
            // skipped.
            var fields = tab.Controller.GetFieldsStatus().Fields.Where(f => f.FieldType == FieldType.SIGNATURE).ToList();
            foreach (var signer in _appStateService.CurrentParticipants.Participants.Where(p => p.Certificate != null))
                foreach (var field in fields.Where(f => f.Name.Contains("_" + signer.IdNumber + "_")))
                    tab.Controller.SetSigningCertificate(signer.Certificate, SIGNER_CERTIFICATE_PASSWORD, field.Name);
        }

        private void ShowCounters()
        {
            var tab = Selected;
            // Nothing to count when the selected tab is missing or has no document yet, so the
            // text is cleared.
            if (tab == null || !tab.IsLoaded)
            {
                txtCounters.Text = "";
                return;
            }
            var controller = tab.Controller;
            // Signed is total minus unsigned. For example, 5 signature fields with 2 unsigned show
            // 3/5, followed by the number of required fields still unsigned.
            txtCounters.Text = $"חתימות: {controller.GetTotalSignaturesNum() - controller.GetNumOfUnsignedSignatures()}/{controller.GetTotalSignaturesNum()}, חובה שלא נחתמו: {controller.GetNumOfUnsignedRequiredSignaturesNum()}";
        }

        /// <summary>The tablet of a tab: over USB through the adb forward, else at its address.</summary>
        private void Init(DocumentTab tab)
        {
            // A Wi-Fi tablet is reached directly on port 8777. Over USB the port forward must
            // succeed first; otherwise the tab falls back to Local mode with no tablet.
            if (!_usb)
                tab.Controller.Init(ClientModeEnum.Tablet, false, tab.Tablet.IP, "8777");
            else if (tab.Controller.DoPortForwarding(null, null))
                tab.Controller.Init(ClientModeEnum.Tablet, false, "127.0.0.1", USB_PORT);
            else
                tab.Controller.Init(ClientModeEnum.Local, false, null, null);
        }

        public void Receive(InitConnectionMsg message)
        {
            // Connects every existing tab. A tab added later in multi-document mode is connected
            // in Receive(LoadFileMsg) instead.
            foreach (var tab in _tabs)
                Init(tab);
        }

        public void Receive(LoadSignatureStatusMsg message) => ShowCounters();

        /// <summary>Loads into the selected tab, or a new tab in multi-document mode.</summary>
        public void Receive(LoadFileMsg message)
        {
            var tab = Selected;
            if (MultiDocument)
            {
                // Selecting the new tab fires Tabs_SelectionChanged, which suspends the other
                // tabs' connections and resumes this one's.
                tab = AddTab(_tablets.FirstOrDefault(), "");
                Init(tab);
                tabs.SelectedItem = tab.Item;
            }
            // Outside multi-document mode, a load with no selected tab is dropped without a reply.
            if (tab == null)
                return;
            tab.FilePath = message.FilePath;
            tab.FileType = message.FileType;
            tab.TotalParticipants = message.TotalParticipants;
            tab.Title.Text = Path.GetFileNameWithoutExtension(message.FilePath);
            // Cleared first, so saving, printing and IsFileLoadedMsg ignore the tab until
            // OnDocumentLoaded reports the new document.
            tab.IsLoaded = false;
            tab.Controller.LoadPDF(message.Value);
        }

        public void Receive(IsFileLoadedMsg message)
        {
            // Paths are compared without regard to case. A tab still loading the file does not
            // count.
            message.Reply(_tabs.Any(t => t.IsLoaded && string.Equals(t.FilePath, message.FilePath, StringComparison.OrdinalIgnoreCase)));
        }

        public void Receive(GetDocumentMsg message)
        {
            // Replies once per loaded tab, so a multi-tablet or multi-document session gives
            // several responses.
            foreach (var tab in _tabs.Where(t => t.IsLoaded))
                message.Reply(new GetDocumentMsgResponse { FilePath = tab.FilePath, Document = Document(tab) });
        }

        private byte[] Document(DocumentTab tab)
        {
            // Certificates are reapplied before the bytes are read, so every current signature
            // field of a participant carries that participant's certificate.
            ApplyCertificates(tab);
            return tab.Controller.GetDocument();
        }

        public void Receive(PrintFileMsg message)
        {
            if (Selected?.IsLoaded == true)
                Selected.Controller.PrintDocument(false, null);
        }

        /// <summary>Save over the file, save as a new one, or a backup copy of each changed document.</summary>
        public void Receive(SaveFileMsg message)
        {
            // Dispatcher.Invoke runs the work on the control's UI thread, where the Controllers
            // and the dialogs are used.
            Dispatcher.Invoke(() =>
            {
                // Backup writes each loaded tab whose path is in ModifiedFiles to its own
                // time-stamped file, such as deal_yyyyMMdd_HHmmss.pdf for deal.pdf. It changes
                // neither ModifiedFiles nor the tabs.
                if (message.Value == SaveFileMsg.SAVE_BACKUP)
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RealEstatePOS", "Backup");
                    Directory.CreateDirectory(folder);
                    // The ?? "" keeps ContainsKey from throwing on a tab that has no path.
                    foreach (var tab in _tabs.Where(t => t.IsLoaded && _appStateService.ModifiedFiles.ContainsKey(t.FilePath ?? "")))
                        File.WriteAllBytes(Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(tab.FilePath)}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"), Document(tab));
                    return;
                }
                var selected = Selected;
                if (selected?.IsLoaded != true)
                    return;
                string path = selected.FilePath;
                // Save As asks for a path, offering the current file name; cancelling saves
                // nothing.
                if (message.Value == SaveFileMsg.SAVE_AS)
                {
                    var dialog = new SaveFileDialog { Filter = "PDF files *.pdf|*.pdf", FileName = Path.GetFileName(path) };
                    if (dialog.ShowDialog() != true)
                        return;
                    path = dialog.FileName;
                }
                // A failed write is logged and reported, and the tab keeps its old path and stays
                // modified.
                try
                {
                    File.WriteAllBytes(path, Document(selected));
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    MessageBox.Show($"שמירת הקובץ נכשלה: {path}");
                    return;
                }
                // From here on the tab tracks the path just written: its title and FilePath
                // change, and that path is cleared from ModifiedFiles and announced as unmodified.
                selected.FilePath = path;
                selected.Title.Text = Path.GetFileNameWithoutExtension(path);
                _appStateService.ModifiedFiles.TryRemove(path, out _);
                WeakReferenceMessenger.Default.Send(new DocModifiedMsg(false, path));
            });
        }

        /// <summary>
        /// In each tab, the identification sections get the lawyer's details and the lawyer's
        /// fields are signed with the certificate; the answer says per document whether it worked.
        /// </summary>
        public void Receive(SignLawyerMsg message)
        {
            // Every loaded tab gets its own reply, success or not, so SignLawyer_Click can list
            // the files that failed. An exception in one tab is logged and does not stop the
            // others.
            foreach (var tab in _tabs.Where(t => t.IsLoaded))
            {
                bool success = false;
                try
                {
                    // Signs the tab's current bytes, with certificates reapplied, and loads the
                    // signed result back into the same Controller.
                    var document = PdfIdentificationParts.SignLawyer(Document(tab), message.LawyerInfo, tab.FileType, tab.TotalParticipants, LawyerStamp(), message.LawyerCert);
                    tab.Controller.LoadPDF(document);
                    success = true;
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                message.Reply(new SignLawyerResponse(success, tab.FilePath));
            }
        }

        /// <summary>
        /// The stamp image from the project's resources, encoded as PNG bytes for
        /// PdfIdentificationParts.
        /// </summary>
        private static byte[] LawyerStamp()
        {
            using (var ms = new MemoryStream())
            {
                Properties.Resources.hatima2.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tab contents, so only the
            // TabControl's own change is handled.
            if (e.Source != tabs)
                return;
            // In multi-document mode the one tablet follows the selected document.
            if (MultiDocument)
            {
                // The others are suspended before the selected tab resumes, so at no point do two
                // Controllers hold the shared tablet.
                foreach (var tab in _tabs.Where(t => t != Selected))
                    tab.Controller.SuspendConnection();
                Selected?.Controller.ResumeConnection();
                Selected?.Controller.Synchronize();
            }
            ShowCounters();
        }

        private void SigningMode_Click(object sender, RoutedEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new SigningStateMsg(btnSigningMode.IsChecked == true));
        }

        /// <summary>The participants, each with the fields it has left to sign.</summary>
        private List<SignerInfo> Participants(DocumentTab tab)
        {
            // Only visible signature fields count. The counts are written onto the participant
            // objects of CurrentParticipants themselves, because ToList copies the list but not
            // the SignerInfo objects.
            var fields = tab.Controller.GetFieldsStatus().Fields.Where(f => f.FieldType == FieldType.SIGNATURE && f.IsVisible).ToList();
            var participants = _appStateService.CurrentParticipants.Participants.ToList();
            foreach (var participant in participants)
            {
                // For example, id 123 with field s_X_123_1 signed and s_X_123_2 unsigned gives
                // TotalSignatures 2 and UnsignedSignatures 1.
                var own = fields.Where(f => f.Name.Contains("_" + participant.IdNumber + "_")).ToList();
                participant.TotalSignatures = own.Count;
                participant.UnsignedSignatures = own.Count(f => !f.IsSet);
            }
            return participants;
        }

        /// <summary>Scrolls to the chosen signer's next unsigned field and opens it.</summary>
        private void ChooseSigner_Click(object sender, RoutedEventArgs e)
        {
            var tab = Selected;
            if (tab?.IsLoaded != true)
                return;
            var dialog = new ChooseSignerDialog { Owner = Window.GetWindow(this) };
            var vm = (ChooseSignerViewModel)dialog.DataContext;
            Participants(tab).ForEach(vm.Signers.Add);
            if (dialog.ShowDialog() != true || dialog.SelectedSigner == null)
                return;
            var signer = dialog.SelectedSigner;
            // Builds the name prefix of the signer's fields: b_ for a buyer and s_ for any other
            // type, then full name and id. For example, seller X with id 123 gives s_X_123_.
            // Fields named any other way are not found.
            string prefix = (signer.SignerType == SignerType.BUYER ? "b" : "s") + "_" + signer.FullName + "_" + signer.IdNumber + "_";
            tab.Controller.ScrollToUnsignedSignature(500, true, prefix);
        }

        /// <summary>A new signature field for the chosen signer, once or on every page.</summary>
        private void AddSignature_Click(object sender, RoutedEventArgs e)
        {
            var tab = Selected;
            if (tab?.IsLoaded != true)
                return;
            var dialog = new AddNewSignatureDialog { Owner = Window.GetWindow(this) };
            var vm = (AddNewSignatureViewModel)dialog.DataContext;
            Participants(tab).ForEach(vm.Signers.Add);
            if (dialog.ShowDialog() != true || dialog.SelectedSigner == null)
                return;
            // Set before the field is added, so the OnSignatureFieldAdd handler can give the new
            // field, or every per-page copy, this signer's certificate.
            _newSignatureSigner = dialog.SelectedSigner;
            var field = new NewSigFieldInfo { Left = 50, Top = 50, Width = 200, Height = 80, Caption = _newSignatureSigner.AuthType, Description = _newSignatureSigner.FullName };
            if (dialog.AddToEveryPage)
                tab.Controller.AddNewSignatureOnEveryPage(field, null);
            else
                tab.Controller.AddNewSignature(field);
        }

        /// <summary>
        /// The lawyer picks a certificate of the current user's store; the details come from the
        /// certificate and the address from the lawyers database, and every document is signed.
        /// </summary>
        private async void SignLawyer_Click(object sender, RoutedEventArgs e)
        {
            if (!_tabs.Any(t => t.IsLoaded))
                return;
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                var dialog = new ChooseCertificateDialog { Owner = Window.GetWindow(this) };
                // Only certificates valid at this moment are offered.
                dialog.SetCertificates(store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false));
                if (dialog.ShowDialog() != true || dialog.SelectedCertificate == null)
                    return;
                var certificate = dialog.SelectedCertificate.BaseCert;
                // The lawyer's details are read from the certificate's DER bytes. A null result
                // means the certificate is not a lawyer's, and nothing is signed.
                var lawyer = BouncyCastleHelper.GetLawyerInfo(certificate.RawData);
                if (lawyer == null)
                {
                    MessageBox.Show("התעודה אינה של עורך דין");
                    return;
                }
                // A license number missing from the database leaves Address null instead of
                // failing.
                lawyer.Address = DIContainer.Instance.Value.Resolve<IDbService>().GetLawyerByLicenseNumber(lawyer.LicenseNumber)?.Address;
                // Every SignLawyerMsg recipient receives the request, this control among them, and
                // it answers once per loaded tab. Awaiting collects all the answers.
                var responses = await WeakReferenceMessenger.Default.Send(new SignLawyerMsg(lawyer, certificate)).GetResponsesAsync();
                var failed = responses.Where(r => !r.Success).Select(r => Path.GetFileName(r.FilePath)).ToList();
                // Names the files that failed, or confirms that all were signed.
                MessageBox.Show(failed.Any() ? "החתימה נכשלה: " + string.Join(", ", failed) : "המסמכים נחתמו");
            }
        }
    }
}
