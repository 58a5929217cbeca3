/*
 * Signature pad window on the client. GetSigCanvasDataAsync, IsVisibleAsync, GetWidthAsync and
 * GetHeightAsync return void, so canvas image, visibility, width and height come back only through
 * the matching IClientSig_OnGetSigCanvasData, IClientSig_OnIsVisible, IClientSig_OnGetWidth and
 * IClientSig_OnGetHeight events; Show takes a field Guid.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces
{
  [ComVisible(false)]
  public interface IClientSig
  {
    event Action<BitmapSource, string> IClientSig_OkButtonClicked;

    event Action IClientSig_CancelButtonClicked;

    event Action<Line, Rectangle> IClientSig_OnCanvasUpdated;

    event Action<BitmapSource, string> IClientSig_OnGetSigCanvasData;

    event Action<bool> IClientSig_OnIsVisible;

    event Action<double> IClientSig_OnGetWidth;

    event Action<double> IClientSig_OnGetHeight;

    void CleanSigWindow();

    void ClearEventHandlers();

    void GetSigCanvasDataAsync();


    void IsVisibleAsync();


    void GetWidthAsync();


    void GetHeightAsync();


    void Show(Guid sigId);

    void Hide();

    void Close();

    void SetSignatureBackground(BitmapSource sigBackground);

    void SetSignatureForField(Guid sigId, BitmapSource sigBackground);

    void ClientSigOpened();

    void ClientSigClosed();
  }
}
