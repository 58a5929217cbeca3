/*
 * Main control surface for the host program: it loads one or more PDFs, manages signature, text
 * and checkbox fields, signs with certificates, adds images, text, stamps and camera pictures,
 * drives the client screen, zoom and scroll, and manages connected Android tablets. Queries answer
 * through return values, while things that happen on the client, such as a signature being placed
 * or a field value changing, arrive through events. ComVisible(false) keeps the interface out of
 * COM exposure even when the assembly is COM-visible.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;
using PDFSigningApp.Primitives;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces
{
  [ComVisible(false)]
  public interface IController
  {
    event Action<WSResponseStatus> OnStatus;

    event Action OnConnection;

    event Action OnDisconnected;

    event Action<byte[]> OnPictureTaken;

    event Action<string, BitmapSource> SignatureFieldSigned;

    event Action SignatureWindowOpened;

    /// <summary>
    /// A Func event returns a value: with several handlers attached, invoking it runs each in turn
    /// and yields only the last handler's bool.
    /// </summary>
    event Func<string, bool> SignatureButtonClicked;

    event Action<string, string> OnTextFieldValueChanged;

    event Action<string, string> OnCheckBoxFieldValueChanged;

    event Action<SigFieldInfo> OnSignatureFieldAdd;

    event Action OnSignatureFieldAddCanceled;

    event Action<string> OnSignatureFieldDeleted;

    event Action<string> OnSignatureFieldCleared;

    event Action<bool> OnDocumentLoaded;

    void SetSignatureForField(string field, byte[] imgBuffer);

    bool SetSignatureBackground(byte[] image);

    bool SetSignatureBackgroundForField(string fieldName, byte[] image);

    void AddNewSignature(NewSigFieldInfo newSigFieldInfo);

    void AddNewSignatureOnEveryPage(NewSigFieldInfo newSigFieldInfo, int[] pages);

    void SetAllSignatures();

    void SetNoSignFields(string[] prefixes);

    void SetNoVisitFields(string[] prefixes);

    void ChooseSignatureImage();

    void RefreshSignatureFields();

    /// <summary>
    /// Takes one fieldName and no biometric string, unlike IPdf2Img.SignPDF; certificationLevel 0
    /// and includeDescription false are call-site defaults.
    /// </summary>
    byte[] SignPDF(byte[] pdf, byte[] img, ImageFormat imageFormat, double left, double top, double width, double height, int page, string fieldName, bool isNewField, System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate, DigestAlgorithm digestAlgorithm, int certificationLevel = 0, bool includeDescription = false);

    /// <summary>
    /// field defaults to the literal string "*" when a caller omits it.
    /// </summary>
    void SetSigningCertificate(byte[] certificate, string password, string field = "*");

    void ScrollToUnsignedSignature(int durationMs, bool invoke, string name = null);

    void SigButtonCreateFromSigInfo(SigFieldInfo sigFieldInfo);

    void DeleteSignatureField(string name);

    void ClearSignatureField(string name);

    void AddImageDialog();

    void AddImageFromBuffer(byte[] buffer);

    void AddPDFFromBuffer(byte[] buffer);

    void AddStampAnnotation(byte[] imageBuffer);

    byte[] AddImage2PDF(byte[] pdf, byte[] image, int page, double left, double top, double width, double height);

    byte[] AddText2PDF(byte[] pdf, string text, int page, double left, double top, double width, int alignment, double size);

    void ShowCamera();

    void HideCamera();

    void TakePicture(int quality);

    List<BitmapSource> GetPictures();

    bool AddTakenPictureToDocument(int angle);

    byte[] GetTakenImage();

    string GetTakenImageBase64();

    void ShowClientScreen();

    void HideClientScreen();

    void SetMarkerMode(bool enabled);

    void SetSyncScrollMode(bool sync);

    void ClearMarker();

    bool SetCommentText(string serializedCommentData);

    string GetAllCommentNames();

    void SetAllStampAnnotations();

    byte[] GetDocument();

    List<FileRef2Bytes> GetDocuments();

    string GetDocumentBase64();

    int GetNumOfPages();

    void SetTextFieldValue(string field, string value);

    List<Tuple<byte[], ImageFormat, string>> ExtractSignatureImages(byte[] pdf);

    /// <summary>
    /// Reads from a byte array passed in, whereas SetTextFieldValue takes no document argument at
    /// all.
    /// </summary>
    string GetTextFieldValue(byte[] pdf, string field);

    int GetTotalSignaturesNum();

    int GetTotalOptionalSignaturesNum();

    int GetTotalRequiredSignaturesNum();

    int GetNumOfUnsignedSignatures();

    /// <summary>
    /// Counts by docId, alongside GetDocuments, which returns a list; the other signature counters
    /// take no id.
    /// </summary>
    int GetNumOfUnsignedSignaturesEx(string docId);

    int GetNumOfUnsignedOptionalSignaturesNum();

    int GetNumOfUnsignedRequiredSignaturesNum();

    void LoadPDF(byte[] bytes);

    void LoadPDFEx(LoadFilesData loadFilesData);

    bool DoPortForwarding(string device, Dictionary<int, int> portPairs);

    bool ResetAdbServer();

    bool HasConnectedDevices();

    bool DoResetApp(string device);

    bool DoTabletScreenAction(bool turnOn);

    int GetBatteryLevel();

    DeviceInfo[] GetConnectedAndroidDevices();

    bool RebootTablet();

    byte[] RotatePDF(byte[] pdf, int angle);

    byte[] ConvertPDF2Tiff(byte[] buffer);

    /// <summary>
    /// cameraPort defaults to the string "8080"; ip and both ports are passed as strings, not
    /// numbers.
    /// </summary>
    void Init(ClientModeEnum clientMode, bool showMenuBar, string ip, string port, string cameraPort = "8080");

    void Invalidate();

    /// <summary>
    /// Zoom picks a ZoomLevel value, while ZoomVal takes a raw double.
    /// </summary>
    void Zoom(ZoomLevel zoomLevel);

    void ZoomVal(double zoomLevel);

    void IsKioskMode();

    void Synchronize();

    void SuspendConnection();

    void ResumeConnection();

    void UnloadPDF();

    /// <summary>
    /// Vertical comes before horizontal both in this out pair and in SetScrollPosition;
    /// IClientDoc.ScrollChanged uses the opposite order.
    /// </summary>
    void GetScrollPosition(out double v, out double h);

    void SetScrollPosition(double v, double h);

    void SetReadonlyMode(bool isReadonlySignature, bool isReadonlyTextBox, bool isReadonlyCheckBox);

    void SetSingleImage(byte[] img);

    void StartAccessebilityMode(bool turnOn);

    void SetIdleUrl(string url);

    bool PrintDocument(bool silent, string printerName);

    byte[] ShowImageCropDialog(byte[] img);

    FieldPositionBase[] GetTextPositions(byte[] pdf, string search);

    List<BitmapSource> GetDocumentImages();

    FieldsStatus GetFieldsStatus();

    bool SetSettings(Dictionary<string, string> settings);

    void SwitchMixedMode(bool isStandalone);

    void ForceLog(string level);
  }
}
