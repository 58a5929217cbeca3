/*
 * An object that stands in for the tablet behind the Controller's document, text, camera and
 * connection fields, so the Controller can call those members the same way whether or not a tablet
 * is attached. Every method has an empty body and returns nothing. The events exist only because
 * the interfaces declare them, so nothing flows back from this object to the Controller.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PDFSigningApp.Interfaces;

namespace PDFSigningApp.Classes
{
  /// <summary>
  /// The client side when no tablet is used: there is no second screen to mirror the document or
  /// a text field on, no camera and no connection, so these calls have nothing to do and the
  /// client raises no events. Signatures are taken by the local ink window (ClientSigWindowInk).
  /// </summary>
  class LocalClient : IClientDoc, IClientText, IClientCamera, IClientConnection
  {
#pragma warning disable CS0067 // a local client has no screen or device to raise these
    /// <summary>
    /// Nothing in the class invokes these, so any handler attached to them never runs.
    /// </summary>
    public event Action<Guid> OnSigClicked;
    public event Action<Guid> OnTxtClicked;
    public event Action<Guid, bool> OnCheckboxStateChanged;
    public event Action<WSResponseStatus> OnStatus;
    public event Action<double, double> OnScrollChange;
    public event Action<double> OnZoom;
    /// <summary>
    /// With no text events, text typed by the operator reaches a field only through the local
    /// TextBox, never through this client.
    /// </summary>
    public event Action<string> IClientText_OKButtonClicked;
    public event Action IClientText_CancelButtonClicked;
    public event Action<string> IClientText_OnText;
    /// <summary>
    /// In Local mode no picture arrives here, so the Controller's picture list does not grow and
    /// GetTakenImage keeps returning null.
    /// </summary>
    public event Action<byte[]> IClientCamera_OnPictureTaken;
    public event Action<byte[]> IClientCamera_OnLiveImage;
    public event Action Opened_ClientConnection;
    public event Action Closed_ClientConnection;
#pragma warning restore CS0067

    /// <summary>
    /// Positions and images passed for mirroring are dropped; the Controller's own canvas keeps the
    /// only copy.
    /// </summary>
    public void AddPagePicture(BitmapSource source, double left, double top, bool singleImage) { }
    public void AddSigPicture(BitmapSource sigImageSource, Guid ID, double left, double top, double width, double height) { }
    public void AddSigPlaceholder(Guid ID, double left, double top, double width, double height) { }
    public void RemoveSigPlaceholder(Guid ID) { }
    public void AddTextButton(Guid ID, double left, double top, double width, double height, string text) { }
    public void AddCheckBox(Guid ID, double left, double top, double width, double height, string groupName, bool isChecked) { }
    public void AddStampAnnotation(Guid ID, double left, double top, double width, double height, BitmapSource annotationImage) { }
    public void RemoveStampAnnotation(Guid ID) { }
    public void SetText(Guid ID, string text) { }
    public void SetCheckBoxValue(Guid ID, bool isChecked) { }
    public void SetPanelHeight(double height) { }
    public void SetPanelWidth(double width) { }
    public void SetMarkerLine(Line line) { }
    public void ClearMarker() { }
    public void ScrollChanged(double horizontalOffset, double verticalOffset) { }
    /// <summary>
    /// Show, Hide, Close and Reset have no window to act on.
    /// </summary>
    public void Show() { }
    public void Hide() { }
    public void Close() { }
    public void Reset() { }
    public void Zoom(double zoomLevel) { }
    public void SetSignatureBackground(BitmapSource sigBackground) { }
    public void SetSignatureForField(Guid sigId, BitmapSource sigBackground) { }
    public void SetIdleUrl(string url) { }
    /// <summary>
    /// No IClientText_OnText follows this call, so a caller waiting for typed text gets none.
    /// </summary>
    public void GetTextAsync() { }
    public void SetText(string text) { }
    public void ClearEventHandlers() { }
    public void Show(string text) { }
    /// <summary>
    /// TakePicture produces no picture and does not raise IClientCamera_OnPictureTaken.
    /// </summary>
    public void OpenCamera() { }
    public void CloseCamera() { }
    public void TakePicture(int quality) { }
    /// <summary>
    /// IsKioskMode gets no KIOSK status back, because OnStatus is never raised.
    /// </summary>
    public void Disconnect() { }
    public void IsKioskMode() { }
    /// <summary>
    /// Suspend and Resume have no connection to hold or restart.
    /// </summary>
    public void Suspend() { }
    public void Resume() { }
  }
}
