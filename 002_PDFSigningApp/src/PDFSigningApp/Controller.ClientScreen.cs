/*
 * Chooses and wires the objects behind the Controller's client fields. Init either falls back to
 * one LocalClient plus a local ink window, or opens two TabletClient connections: one for the
 * document, signatures and text, and one for the camera. Every tablet event handler queues its
 * work to the UI thread with Dispatcher.BeginInvoke before it touches controls or the field maps.
 * When the tablet connection opens, Synchronize resets the client and rebuilds it from the
 * Controller's maps. Camera pictures collect in m_pictures, and the last one added feeds the
 * taken-image members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.WebSocket;
using PDFSigningApp.Interfaces;
using RegawMOD.Android;

namespace PDFSigningApp
{
  /// <summary>
  /// The client screen: the tablet over WebSocket, or local windows when no tablet is used, and
  /// the tablet's camera.
  /// </summary>
  public partial class Controller : UserControl, IController
  {
    /// <summary>
    /// Pictures in arrival order: GetPictures returns all of them, and GetTakenImage returns the
    /// last one added.
    /// </summary>
    private readonly List<byte[]> m_pictures = new List<byte[]>();

    public event Action<WSResponseStatus> OnStatus;
    public event Action OnConnection;
    public event Action OnDisconnected;
    public event Action<byte[]> OnPictureTaken;

    /// <summary>No tablet: no client screen, the local ink window takes signatures.</summary>
    private void UseLocalClients()
    {
      // One LocalClient fills the document, text, camera and connection roles, so those calls do
      // nothing. Only signing has a real window: a ServerSigWindow wrapping the ink window.
      var local = new LocalClient();
      m_clientDocWindow = local;
      m_clientTextWindow = local;
      m_clientCamera = local;
      m_clientConnection = local;
      m_clientSigWindow = new ClientSigWindowInk();
      m_serverSigWindow = new ServerSigWindow(m_clientSigWindow);
    }

    /// <summary>
    /// Local: local windows. Tablet and Mixed: the tablet at ip:port for the document, signatures
    /// and text, and at ip:cameraPort for the camera; the client's events come to the
    /// Controller's.
    /// </summary>
    public void Init(ClientModeEnum clientMode, bool showMenuBar, string ip, string port, string cameraPort = "8080")
    {
      // The log records the mode and both ports before any connection is made.
      log.Debug($"Init {clientMode}, {ip}:{port}, camera port {cameraPort}");
      m_ip = ip;
      // Mixed-mode standalone is cleared on every Init, so SwitchMixedMode must be called again
      // afterwards.
      m_isAltMode = false;
      // The old clients are shut down before the fields are replaced, so a repeated Init does not
      // leave earlier connections open. The camera is a separate TabletClient, not
      // m_clientConnection, so it is disconnected through its own IClientConnection side. For a
      // LocalClient both calls do nothing.
      m_clientConnection?.Disconnect();
      m_clientCamera?.CloseCamera();
      (m_clientCamera as IClientConnection)?.Disconnect();
      if (clientMode == ClientModeEnum.Local)
      {
        UseLocalClients();
        return;
      }

      // Two connections to the same ip: port carries everything except the camera, and cameraPort
      // (8080 by default) carries pictures.
      var tablet = new TabletClient(ip, port);
      var camera = new TabletClient(ip, cameraPort);
      m_clientDocWindow = tablet;
      m_clientSigWindow = tablet;
      m_clientTextWindow = tablet;
      m_clientConnection = tablet;
      m_clientCamera = camera;
      m_serverSigWindow = new ServerSigWindow(tablet);

      // Both connections report to the single OnStatus event, so a subscriber cannot tell which
      // one sent a status.
      tablet.OnStatus += status => Dispatcher.BeginInvoke(() => OnStatus?.Invoke(status));
      camera.OnStatus += status => Dispatcher.BeginInvoke(() => OnStatus?.Invoke(status));
      // On connect the listener hears OnConnection first, and then Synchronize replays the whole
      // view to the tablet.
      tablet.Opened_ClientConnection += () => Dispatcher.BeginInvoke(() =>
      {
        OnConnection?.Invoke();
        Synchronize();
      });
      tablet.Closed_ClientConnection += () => Dispatcher.BeginInvoke(() => OnDisconnected?.Invoke());
      // A tap on a tablet signature placeholder becomes a Click on the matching local button, so
      // signing runs the same handler as a click here. An unknown id finds a default pair whose
      // Value is null, so nothing happens.
      tablet.OnSigClicked += id => Dispatcher.BeginInvoke(() =>
        m_sig2Button.FirstOrDefault(s => s.Key.ID == id).Value?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)));
      tablet.OnTxtClicked += id => Dispatcher.BeginInvoke((Action)(() => m_textField2Button.FirstOrDefault(t => t.Key.ID == id).Value?.Focus()));
      tablet.OnCheckboxStateChanged += (id, isChecked) => Dispatcher.BeginInvoke(() =>
      {
        // An unknown id gives a null CheckBox and the change is ignored.
        var checkBox = m_checkBoxField2CheckBox.FirstOrDefault(c => c.Key.ID == id).Value;
        if (checkBox != null)
          checkBox.IsChecked = isChecked;
      });
      // Offsets arrive as fractions of the scrollable range. For example, vertical 0.5 with
      // ExtentHeight 3000 and ViewportHeight 1000 scrolls to 0.5 × 2000 = 1000. Incoming scrolls
      // are dropped while sync scrolling is off.
      tablet.OnScrollChange += (horizontal, vertical) => Dispatcher.BeginInvoke(() =>
      {
        if (!m_syncScroll)
          return;
        // The emit flag stays false while this scroll is applied, until EnableScrollerWithDelay's
        // timer sets it again 500 ms later.
        m_enableEmitScrollEvents = false;
        scrollVwr.ScrollToHorizontalOffset(horizontal * (scrollVwr.ExtentWidth - scrollVwr.ViewportWidth));
        scrollVwr.ScrollToVerticalOffset(vertical * (scrollVwr.ExtentHeight - scrollVwr.ViewportHeight));
        EnableScrollerWithDelay();
      });
      // Text arrives live into the focused field. OK also moves focus to pnlViewer, which ends the
      // edit.
      tablet.IClientText_OnText += text => Dispatcher.BeginInvoke(() => SetFocusedText(text));
      tablet.IClientText_OKButtonClicked += text => Dispatcher.BeginInvoke(() =>
      {
        SetFocusedText(text);
        pnlViewer.Focus();
      });
      // Only the camera connection delivers pictures. Each one is stored before listeners are
      // told.
      camera.IClientCamera_OnPictureTaken += picture => Dispatcher.BeginInvoke(() =>
      {
        m_pictures.Add(picture);
        OnPictureTaken?.Invoke(picture);
      });

      // Connect is started but not awaited, so Init returns at once. The outcome arrives through
      // OnStatus and Opened_ClientConnection.
      _ = tablet.Connect();
      _ = camera.Connect();
    }

    /// <summary>Text typed on the tablet goes into the text field being edited here.</summary>
    private void SetFocusedText(string text)
    {
      // Only a TextBox whose Tag is a TextFieldPosition, as EditTextCreate makes, takes the text.
      // With focus anywhere else the text is dropped, and null becomes an empty string.
      if (Keyboard.FocusedElement is TextBox textBox && textBox.Tag is TextFieldPosition)
        textBox.Text = text ?? "";
    }

    /// <summary>
    /// In standalone, signatures are taken on this screen only; otherwise on the client too.
    /// </summary>
    public void SwitchMixedMode(bool isStandalone)
    {
      m_isAltMode = isStandalone;
    }

    public void ShowClientScreen() => m_clientDocWindow.Show();

    public void HideClientScreen() => m_clientDocWindow.Hide();

    /// <summary>Asks the tablet; it answers with the KIOSK_ON or KIOSK_OFF status.</summary>
    public void IsKioskMode() => m_clientConnection.IsKioskMode();

    public void SuspendConnection() => m_clientConnection.Suspend();

    public void ResumeConnection() => m_clientConnection.Resume();

    public void SetIdleUrl(string url) => m_clientDocWindow.SetIdleUrl(url);

    public void SetSyncScrollMode(bool sync)
    {
      m_syncScroll = sync;
    }

    /// <summary>Sends the whole view to the client again: pages, fields, signatures and stamps.</summary>
    public void Synchronize()
    {
      // Reset comes first so nothing already on the client is doubled, and the panel size is sent
      // before any content.
      m_clientDocWindow.Reset();
      m_clientDocWindow.SetPanelWidth(pnlViewer.Width);
      m_clientDocWindow.SetPanelHeight(pnlViewer.Height);
      // Pages go in page-number order with their canvas positions, so the client's layout matches
      // pnlViewer's.
      foreach (var page in m_page2pic.OrderBy(p => p.Key))
        m_clientDocWindow.AddPagePicture((BitmapSource)page.Value.Source, Canvas.GetLeft(page.Value), Canvas.GetTop(page.Value), false);
      // Hidden signature fields are skipped. A signed field gets its placeholder and then its
      // picture at the same rectangle.
      foreach (var signature in m_sig2Button.Where(s => s.Key.IsVisible))
      {
        var button = signature.Value;
        m_clientDocWindow.AddSigPlaceholder(signature.Key.ID, Canvas.GetLeft(button), Canvas.GetTop(button), button.Width, button.Height);
        if (signature.Key.BitmapImageSource != null)
          m_clientDocWindow.AddSigPicture(signature.Key.BitmapImageSource, signature.Key.ID, Canvas.GetLeft(button), Canvas.GetTop(button), button.Width, button.Height);
      }
      foreach (var text in m_textField2Button)
        m_clientDocWindow.AddTextButton(text.Key.ID, Canvas.GetLeft(text.Value), Canvas.GetTop(text.Value), text.Value.Width, text.Value.Height, text.Key.Text);
      // Every box in m_checkBoxField2CheckBox needs an entry in m_checkBoxField2CheckBoxGroup, or
      // the indexer throws KeyNotFoundException.
      foreach (var box in m_checkBoxField2CheckBox)
        m_clientDocWindow.AddCheckBox(box.Key.ID, Canvas.GetLeft(box.Value), Canvas.GetTop(box.Value), box.Value.Width, box.Value.Height, m_checkBoxField2CheckBoxGroup[box.Key].Name, box.Key.IsChecked);
      foreach (var stamp in m_stamp2image)
        m_clientDocWindow.AddStampAnnotation(stamp.Key.ID, Canvas.GetLeft(stamp.Value), Canvas.GetTop(stamp.Value), stamp.Value.Width, stamp.Value.Height, (BitmapSource)stamp.Value.Source);
    }

    public void ShowCamera() => m_clientCamera.OpenCamera();

    public void HideCamera() => m_clientCamera.CloseCamera();

    /// <summary>The picture comes back through OnPictureTaken.</summary>
    public void TakePicture(int quality) => m_clientCamera.TakePicture(quality);

    /// <summary>
    /// Each call decodes the stored bytes again into new images.
    /// </summary>
    public List<BitmapSource> GetPictures() => m_pictures.Select(p => (BitmapSource)p.ToBitmapImage()).ToList();

    public byte[] GetTakenImage() => m_pictures.LastOrDefault();

    public string GetTakenImageBase64() => GetTakenImage()?.ToBase64();

    /// <summary>Adds the last picture, turned by angle degrees, as a page; false without one.</summary>
    public bool AddTakenPictureToDocument(int angle)
    {
      var picture = GetTakenImage();
      if (picture == null)
        return false;
      // The rotation is applied before encoding to PNG. For example, angle 90 turns a 400×300
      // picture into a 300×400 page.
      var turned = new TransformedBitmap(picture.ToBitmapImage(), new RotateTransform(angle));
      AddImageFromBuffer(turned.ToBufferPng());
      return true;
    }

    /// <summary>The part of the image the user marks, as PNG; null when cancelled.</summary>
    public byte[] ShowImageCropDialog(byte[] img)
    {
      var dialog = new ImageCropWindow(img.ToBitmapImage());
      // Any result other than true, including closing the window, gives null.
      return dialog.ShowDialog() == true ? dialog.Cropped.ToBufferPng() : null;
    }

    /// <summary>Reboots the connected tablet; false without one.</summary>
    public bool RebootTablet()
    {
      // Uses the Android device AndroidController reports as connected. An adb exit code of 0
      // counts as success.
      Device device = AndroidController.Instance.GetConnectedDevice(msg => log.Debug(msg));
      if (device == null)
        return false;
      return Adb.ExecuteAdbCommandReturnExitCode(Adb.FormAdbShellCommand(device, false, "reboot")) == 0;
    }
  }
}
