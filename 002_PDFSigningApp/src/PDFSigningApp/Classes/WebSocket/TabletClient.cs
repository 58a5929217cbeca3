/*
 * Connects the desktop app to a tablet over a single WebSocket. Connect opens the socket and
 * publishes it in m_socket, then loops reading text frames. It joins fragments until EndOfMessage
 * and hands each complete JSON message to Handle, which parses the Type and raises the matching
 * event. Every outgoing call from the document, signature, text and camera methods goes through
 * Send. Send serializes a Type/Data envelope and writes it synchronously under a one-slot
 * semaphore, so frames never interleave. The reading loop and Send share only m_socket and
 * m_suspended; when the loop ends, m_socket is cleared, Closed reports the loss, and Resume can
 * start Connect again.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFSigningApp.Interfaces;

namespace PDFSigningApp.Classes.WebSocket
{
  /// <summary>
  /// The signing app on the tablet, over one WebSocket (ws://ip:port/). Every call sends
  /// {"Type": WSMessageType, "Data": {...}} as JSON; every {"Type": WSResponseType, "Data": {...}}
  /// that comes back raises the matching event, on the receiving thread (strokes, which are WPF
  /// shapes, on the application's UI thread). Images travel as Base64 PNG or JPEG. While
  /// suspended, or before the connection is open, calls are dropped.
  /// </summary>
  class TabletClient : IClientDoc, IClientSig, IClientText, IClientCamera, IClientConnection
  {
    private static readonly ILog log = LogManager.GetLogger("TabletClient");
    /// <summary>
    /// Limits both the connect attempt and each blocking send or close wait, in milliseconds. If a
    /// send takes longer, Task.Wait just returns false, the send keeps running, and Send goes on to
    /// release the lock.
    /// </summary>
    private const int CONNECT_TIMEOUT_MS = 5000;
    private readonly Uri m_uri;
    /// <summary>
    /// Lets only one send run at a time, because ClientWebSocket allows a single outstanding
    /// SendAsync; sends from different threads queue here.
    /// </summary>
    private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Set only after ConnectAsync succeeds and cleared when the reading loop ends; null means
    /// there is no connection to send on.
    /// </summary>
    private ClientWebSocket m_socket;
    /// <summary>
    /// Set by Suspend and cleared by Resume, and checked only in Send, so incoming messages and
    /// their events keep arriving while suspended.
    /// </summary>
    private bool m_suspended;

    public event Action<Guid> OnSigClicked;
    public event Action<Guid> OnTxtClicked;
    public event Action<Guid, bool> OnCheckboxStateChanged;
    public event Action<WSResponseStatus> OnStatus;
    public event Action<double, double> OnScrollChange;
    public event Action<double> OnZoom;
    public event Action<BitmapSource, string> IClientSig_OkButtonClicked;
    public event Action IClientSig_CancelButtonClicked;
    public event Action<Line, System.Windows.Shapes.Rectangle> IClientSig_OnCanvasUpdated;
    public event Action<BitmapSource, string> IClientSig_OnGetSigCanvasData;
    public event Action<bool> IClientSig_OnIsVisible;
    public event Action<double> IClientSig_OnGetWidth;
    public event Action<double> IClientSig_OnGetHeight;
    public event Action<string> IClientText_OKButtonClicked;
    public event Action IClientText_CancelButtonClicked;
    public event Action<string> IClientText_OnText;
    public event Action<byte[]> IClientCamera_OnPictureTaken;
    public event Action<byte[]> IClientCamera_OnLiveImage;
    public event Action Opened_ClientConnection;
    public event Action Closed_ClientConnection;

    public TabletClient(string ip, string port)
    {
      // A malformed ip or port makes the Uri constructor throw here, before any connection is
      // tried.
      m_uri = new Uri($"ws://{ip}:{port}/");
    }

    /// <summary>
    /// False before the first Connect, after the reading loop ends, and once a close handshake has
    /// started, since the state is then no longer Open.
    /// </summary>
    public bool IsOpen => m_socket?.State == WebSocketState.Open;

    /// <summary>
    /// Opens the connection (5 seconds at most) and reads from it until it closes. Opened and the
    /// Connected status come when it opens; Closed comes when it closes or cannot open, with the
    /// CLIENT_DOC_HIDDEN status.
    /// </summary>
    public async Task Connect()
    {
      // Each Connect makes a new socket, because a ClientWebSocket cannot be reused after it
      // closes or fails. It is not published to m_socket until the connect succeeds, so Send never
      // picks up a socket that is still connecting.
      var socket = new ClientWebSocket();
      try
      {
        // When CONNECT_TIMEOUT_MS runs out, the token cancels ConnectAsync, which surfaces as an
        // exception and takes the catch path below like any other failure.
        using (var timeout = new CancellationTokenSource(CONNECT_TIMEOUT_MS))
          await socket.ConnectAsync(m_uri, timeout.Token).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        log.Warn($"Could not connect to {m_uri}: {ex.Message}");
        socket.Dispose();
        // A failed connect still raises the closed notifications, so a caller always gets either
        // the opened or the closed events.
        Closed();
        return;
      }
      m_socket = socket;
      Opened_ClientConnection?.Invoke();
      OnStatus?.Invoke(WSResponseStatus.Connected);
      try
      {
        // Frames are read in chunks of up to 64 KiB; a larger message, such as a Base64 camera
        // image, takes several reads that are appended to message.
        var buffer = new byte[64 * 1024];
        var message = new StringBuilder();
        while (socket.State == WebSocketState.Open)
        {
          var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
          if (result.MessageType == WebSocketMessageType.Close)
            break;
          message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
          // Only a read with EndOfMessage completes a message; until then the text keeps
          // accumulating and nothing is handled.
          if (!result.EndOfMessage)
            continue;
          // Handlers run on this reading thread, so a slow handler holds up the reading of the
          // next message.
          Handle(message.ToString());
          message.Clear();
        }
      }
      catch (Exception ex)
      {
        // A receive error ends the loop the same way a Close frame does. It is logged, not
        // rethrown, so a Connect started without being awaited, as Resume does, never faults.
        log.Warn($"Connection to {m_uri} lost: {ex.Message}");
      }
      // m_socket is cleared before the socket is disposed, so a Send that starts after this point
      // finds no socket and returns.
      m_socket = null;
      socket.Dispose();
      Closed();
    }

    private void Closed()
    {
      // Every loss of connection, including a connect that never opened, is reported first to
      // status listeners as CLIENT_DOC_HIDDEN and then to connection listeners.
      OnStatus?.Invoke(WSResponseStatus.CLIENT_DOC_HIDDEN);
      Closed_ClientConnection?.Invoke();
    }

    private void Send(WSMessageType type, object data = null)
    {
      // The field is read once into a local, so the state check and the send use the same socket
      // even if the reading loop clears m_socket meanwhile.
      var socket = m_socket;
      if (m_suspended || socket?.State != WebSocketState.Open)
      {
        log.Debug($"Not sent, no open connection: {type}");
        return;
      }
      // The enum name, not its number, goes into Type, and with no data the envelope carries a
      // null Data; for example ClearMarker sends {"Type":"CLEAR_MARKER","Data":null}.
      var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Type = type.ToString(), Data = data }));
      // Send is synchronous: the caller's thread waits for the lock, then up to CONNECT_TIMEOUT_MS
      // for the frame to go out.
      m_sendLock.Wait();
      try
      {
        // The whole payload goes out as one text frame, with endOfMessage set to true.
        socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(CONNECT_TIMEOUT_MS);
      }
      catch (Exception ex)
      {
        // A failed send, for example on a socket that closed after the check above, is logged and
        // otherwise ignored; the caller is not told.
        log.Warn($"Sending {type} failed: {ex.Message}");
      }
      finally
      {
        m_sendLock.Release();
      }
    }

    /// <summary>Raises the event of one response; an unknown or malformed one is logged.</summary>
    private void Handle(string json)
    {
      try
      {
        // A Data that is missing or is not an object becomes an empty object, so responses without
        // Data, such as SIG_CANCEL, still work. A field read from it is then null: casting null to
        // string gives null, while casting it to double, bool or Guid throws into the catch below.
        var message = JObject.Parse(json);
        var data = message["Data"] as JObject ?? new JObject();
        // Enum.Parse is case-sensitive and throws on a name that is not in WSResponseType, and a
        // missing Type casts to null, which also throws; either way the message is logged and
        // dropped. A name that parses but has no case below is ignored without a log entry.
        switch ((WSResponseType)Enum.Parse(typeof(WSResponseType), (string)message["Type"]))
        {
          // Each case reads just the Data fields its event needs; for example
          // {"Type":"GET_WIDTH","Data":{"Value":320}} raises IClientSig_OnGetWidth with 320.0.
          case WSResponseType.GET_WIDTH: IClientSig_OnGetWidth?.Invoke((double)data["Value"]); break;
          case WSResponseType.GET_HEIGHT: IClientSig_OnGetHeight?.Invoke((double)data["Value"]); break;
          case WSResponseType.GET_IS_VISIBLE: IClientSig_OnIsVisible?.Invoke((bool)data["Value"]); break;
          case WSResponseType.GET_SIG_CANVAS_IMAGE: RaiseSignature(data, false); break;
          case WSResponseType.SIG_OK: RaiseSignature(data, true); break;
          case WSResponseType.SET_LINE: RaiseLine(data); break;
          case WSResponseType.SET_RECT: RaiseRect(data); break;
          // SIG_CLEAN raises the canvas event with neither a line nor a rectangle, and unlike the
          // stroke cases it runs directly on the reading thread.
          case WSResponseType.SIG_CLEAN: RaiseClean(); break;
          case WSResponseType.SIG_CANCEL: IClientSig_CancelButtonClicked?.Invoke(); break;
          case WSResponseType.SIG_BUTTON_CLICK: OnSigClicked?.Invoke((Guid)data["ID"]); break;
          // Camera images arrive as Base64; invalid Base64 throws FormatException, which the catch
          // below logs.
          case WSResponseType.LIVE_IMAGE: IClientCamera_OnLiveImage?.Invoke(Convert.FromBase64String((string)data["Image"])); break;
          case WSResponseType.PHOTO_IMAGE: IClientCamera_OnPictureTaken?.Invoke(Convert.FromBase64String((string)data["Image"])); break;
          case WSResponseType.TEXT_OK: IClientText_OKButtonClicked?.Invoke((string)data["Text"]); break;
          case WSResponseType.TEXT_CANCEL: IClientText_CancelButtonClicked?.Invoke(); break;
          case WSResponseType.TEXT_CHANGED: IClientText_OnText?.Invoke((string)data["Text"]); break;
          case WSResponseType.TEXT_BUTTON_CLICK: OnTxtClicked?.Invoke((Guid)data["ID"]); break;
          // The status name goes through the same case-sensitive Enum.Parse, so an unknown status
          // is dropped with a log entry, just like an unknown type.
          case WSResponseType.STATUS: OnStatus?.Invoke((WSResponseStatus)Enum.Parse(typeof(WSResponseStatus), (string)data["Status"])); break;
          case WSResponseType.SCROLL_CHANGED: OnScrollChange?.Invoke((double)data["Horizontal"], (double)data["Vertical"]); break;
          case WSResponseType.ZOOM_CHANGED: OnZoom?.Invoke((double)data["Value"]); break;
          // The tablet proves it is ours by having its challenge answered back.
          case WSResponseType.AUTH_CHALLENGE: Send(WSMessageType.AUTH_CHALLENGE, new { Challenge = (string)data["Challenge"] }); break;
          case WSResponseType.CHECKBOX_CHANGED: OnCheckboxStateChanged?.Invoke((Guid)data["ID"], (bool)data["Checked"]); break;
        }
      }
      catch (Exception ex)
      {
        // The whole raw message goes into the log, including any Base64 image or BioData it
        // carried.
        log.Error($"Bad message from the tablet: {json}", ex);
      }
    }

    // The image helpers touch WPF; they stay apart so the other messages are handled without it.

    private void RaiseSignature(JObject data, bool ok)
    {
      var base64 = (string)data["Image"];
      // An empty or missing Image yields a null bitmap instead of an error, so the event still
      // fires with whatever BioData came along.
      var image = string.IsNullOrEmpty(base64) ? null : Convert.FromBase64String(base64).ToBitmapImage();
      if (ok)
        IClientSig_OkButtonClicked?.Invoke(image, (string)data["BioData"]);
      else
        IClientSig_OnGetSigCanvasData?.Invoke(image, (string)data["BioData"]);
    }

    private void RaiseLine(JObject data)
    {
      // WPF shapes must be created on the dispatcher thread, so the Line is built inside the
      // queued action, not here. BeginInvoke returns at once, so lines reach handlers in arrival
      // order but after Handle has moved on. A missing coordinate then throws on the UI thread,
      // outside Handle's catch.
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        IClientSig_OnCanvasUpdated?.Invoke(new Line { X1 = (double)data["X1"], Y1 = (double)data["Y1"], X2 = (double)data["X2"], Y2 = (double)data["Y2"] }, null)));
    }

    private void RaiseRect(JObject data)
    {
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        // Position is set through the Canvas attached properties, so a handler that adds the
        // rectangle to a Canvas gets it at Left and Top.
        var rectangle = new System.Windows.Shapes.Rectangle { Width = (double)data["Width"], Height = (double)data["Height"] };
        System.Windows.Controls.Canvas.SetLeft(rectangle, (double)data["Left"]);
        System.Windows.Controls.Canvas.SetTop(rectangle, (double)data["Top"]);
        IClientSig_OnCanvasUpdated?.Invoke(null, rectangle);
      }));
    }

    private void RaiseClean() => IClientSig_OnCanvasUpdated?.Invoke(null, null);

    /// <summary>
    /// A null image becomes a null Image field instead of an exception; any other image is
    /// PNG-encoded, whereas AddPagePicture sends JPEG.
    /// </summary>
    private static string Png(BitmapSource image) => image == null ? null : Convert.ToBase64String(image.ToBufferPng());

    // IClientDoc

    public void AddPagePicture(BitmapSource source, double left, double top, bool singleImage) => Send(WSMessageType.ADD_PAGE_PICTURE, new { Image = Convert.ToBase64String(source.ToBufferJpeg()), Left = left, Top = top, SingleImage = singleImage });
    /// <summary>
    /// Unlike AddPagePicture, which calls ToBufferJpeg on its source directly, the signature, stamp
    /// and background images go through Png and may be null.
    /// </summary>
    public void AddSigPicture(BitmapSource sigImageSource, Guid ID, double left, double top, double width, double height) => Send(WSMessageType.ADD_SIG_PICTURE, new { ID, Image = Png(sigImageSource), Left = left, Top = top, Width = width, Height = height });
    public void AddSigPlaceholder(Guid ID, double left, double top, double width, double height) => Send(WSMessageType.ADD_SIG_PLACEHOLDER, new { ID, Left = left, Top = top, Width = width, Height = height });
    public void RemoveSigPlaceholder(Guid ID) => Send(WSMessageType.REMOVE_SIG_PLACEHOLDER, new { ID });
    public void AddTextButton(Guid ID, double left, double top, double width, double height, string text) => Send(WSMessageType.ADD_TEXT_BUTTON, new { ID, Left = left, Top = top, Width = width, Height = height, Text = text });
    public void AddCheckBox(Guid ID, double left, double top, double width, double height, string groupName, bool isChecked) => Send(WSMessageType.ADD_CHECKBOX, new { ID, Left = left, Top = top, Width = width, Height = height, Group = groupName, Checked = isChecked });
    public void AddStampAnnotation(Guid ID, double left, double top, double width, double height, BitmapSource annotationImage) => Send(WSMessageType.ADD_STAMP_ANNOTATION, new { ID, Left = left, Top = top, Width = width, Height = height, Image = Png(annotationImage) });
    public void RemoveStampAnnotation(Guid ID) => Send(WSMessageType.REMOVE_STAMP_ANNOTATION, new { ID });
    public void SetText(Guid ID, string text) => Send(WSMessageType.SET_TEXT_VALUE, new { ID, Text = text });
    public void SetCheckBoxValue(Guid ID, bool isChecked) => Send(WSMessageType.SET_CHECKBOX_VALUE, new { ID, Checked = isChecked });
    public void SetPanelHeight(double height) => Send(WSMessageType.SET_PANEL_HEIGHT, new { Value = height });
    public void SetPanelWidth(double width) => Send(WSMessageType.SET_PANEL_WIDTH, new { Value = width });
    /// <summary>
    /// Only the end points are sent, as X1, Y1, X2 and Y2; stroke and the other Line properties
    /// stay on this side.
    /// </summary>
    public void SetMarkerLine(Line line) => Send(WSMessageType.SET_MARKER_LINE, new { line.X1, line.Y1, line.X2, line.Y2 });
    public void ClearMarker() => Send(WSMessageType.CLEAR_MARKER);
    public void ScrollChanged(double horizontalOffset, double verticalOffset) => Send(WSMessageType.SCROLL_CHANGED, new { Horizontal = horizontalOffset, Vertical = verticalOffset });
    /// <summary>
    /// These Show, Hide and Close drive the document view. The IClientSig and IClientText versions
    /// further down are explicit implementations with their own message types, so which one runs
    /// depends on the interface the caller holds.
    /// </summary>
    public void Show() => Send(WSMessageType.SHOW);
    public void Hide() => Send(WSMessageType.HIDE);
    public void Close() => Send(WSMessageType.CLOSE);
    public void Reset() => Send(WSMessageType.RESET);
    public void Zoom(double zoomLevel) => Send(WSMessageType.SET_ZOOM_LEVEL, new { Value = zoomLevel });
    public void SetSignatureBackground(BitmapSource sigBackground) => Send(WSMessageType.SET_SIGNATURE_BACKGROUND, new { Image = Png(sigBackground) });
    /// <summary>
    /// Sends the same SET_SIGNATURE_BACKGROUND type as SetSignatureBackground and differs from it
    /// only by carrying the field's ID.
    /// </summary>
    public void SetSignatureForField(Guid sigId, BitmapSource sigBackground) => Send(WSMessageType.SET_SIGNATURE_BACKGROUND, new { ID = sigId, Image = Png(sigBackground) });
    public void SetIdleUrl(string url) => Send(WSMessageType.SET_URL, new { Url = url });

    // IClientSig

    public void CleanSigWindow() => Send(WSMessageType.CLEAN_SIG_WINDOW);
    /// <summary>
    /// The Async getters only send a request and return. Their results come later through the
    /// IClientSig events raised in Handle, and nothing comes back if Send dropped the message.
    /// </summary>
    public void GetSigCanvasDataAsync() => Send(WSMessageType.GET_SIG_CANVAS_IMAGE);
    public void IsVisibleAsync() => Send(WSMessageType.GET_SIG_IS_VISIBLE);
    public void GetWidthAsync() => Send(WSMessageType.GET_SIG_WIDTH);
    public void GetHeightAsync() => Send(WSMessageType.GET_SIG_HEIGHT);
    public void Show(Guid sigId) => Send(WSMessageType.SHOW_CLIENT_SIG, new { ID = sigId });
    void IClientSig.Hide() => Send(WSMessageType.HIDE_CLIENT_SIG);
    void IClientSig.Close() => Send(WSMessageType.CLOSE_CLIENT_SIG);
    /// <summary>
    /// ClientSigOpened and ClientSigClosed send the same messages as CleanSigWindow and
    /// IClientSig.Hide, so the tablet receives identical frames for both pairs.
    /// </summary>
    public void ClientSigOpened() => Send(WSMessageType.CLEAN_SIG_WINDOW);
    public void ClientSigClosed() => Send(WSMessageType.HIDE_CLIENT_SIG);

    /// <summary>Drops the handlers of the signature, text and camera events.</summary>
    public void ClearEventHandlers()
    {
      // The document events (OnSigClicked, OnTxtClicked, OnCheckboxStateChanged, OnStatus,
      // OnScrollChange, OnZoom) and the connection events keep their handlers. Assigning null
      // works here because these are field-like events set from inside their own class.
      IClientSig_OkButtonClicked = null;
      IClientSig_CancelButtonClicked = null;
      IClientSig_OnCanvasUpdated = null;
      IClientSig_OnGetSigCanvasData = null;
      IClientSig_OnIsVisible = null;
      IClientSig_OnGetWidth = null;
      IClientSig_OnGetHeight = null;
      IClientText_OKButtonClicked = null;
      IClientText_CancelButtonClicked = null;
      IClientText_OnText = null;
      IClientCamera_OnPictureTaken = null;
      IClientCamera_OnLiveImage = null;
    }

    // IClientText

    /// <summary>Asks for the text: the tablet answers with TEXT_CHANGED.</summary>
    public void GetTextAsync() => Send(WSMessageType.TEXT_CHANGED);
    /// <summary>
    /// SetText and GetTextAsync share the TEXT_CHANGED type; only a Data carrying Text separates
    /// setting the text from asking for it.
    /// </summary>
    public void SetText(string text) => Send(WSMessageType.TEXT_CHANGED, new { Text = text });
    public void Show(string text) => Send(WSMessageType.SHOW_CLIENT_TEXT, new { Text = text });
    /// <summary>
    /// IClientText.Hide sends CLOSE_CLIENT_TEXT, exactly as IClientText.Close does.
    /// </summary>
    void IClientText.Hide() => Send(WSMessageType.CLOSE_CLIENT_TEXT);
    void IClientText.Close() => Send(WSMessageType.CLOSE_CLIENT_TEXT);

    // IClientCamera

    public void OpenCamera() => Send(WSMessageType.OPEN_CAMERA);
    public void CloseCamera() => Send(WSMessageType.CLOSE_CAMERA);
    /// <summary>
    /// quality goes to the tablet as given, with no range check here.
    /// </summary>
    public void TakePicture(int quality) => Send(WSMessageType.TAKE_PICTURE, new { Quality = quality });

    // IClientConnection

    /// <summary>Sends the close; the reading side then ends and raises Closed.</summary>
    public void Disconnect()
    {
      try
      {
        // Only the outgoing half is closed, and m_socket stays set until the reading loop sees the
        // tablet's Close frame. With no connection the null-conditional call does nothing.
        m_socket?.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CONNECT_TIMEOUT_MS);
      }
      catch (Exception ex)
      {
        // Closing a socket that is no longer open throws; that is logged at Debug level only.
        log.Debug($"Close: {ex.Message}");
      }
    }

    public void IsKioskMode() => Send(WSMessageType.GET_KIOSK_MODE);
    /// <summary>
    /// Suspend leaves the connection open and the reading loop running; only outgoing calls stop.
    /// </summary>
    public void Suspend() => m_suspended = true;

    /// <summary>Sends again, and connects again when the connection was lost.</summary>
    public void Resume()
    {
      m_suspended = false;
      // The Connect task is discarded, not awaited, so success or failure reaches callers only
      // through the opened and closed events and OnStatus.
      if (!IsOpen)
        _ = Connect();
    }
  }
}
