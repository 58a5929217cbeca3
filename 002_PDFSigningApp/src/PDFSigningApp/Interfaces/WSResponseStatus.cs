/*
 * Status values 0 to 8; Login aliases AUTHENTICATED at 7, so ToString on 7 may print either name.
 */
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces {
  [ComVisible(false)]
  public enum WSResponseStatus {
    CLIENT_DOC_SHOWN,
    CLIENT_DOC_HIDDEN,
    CAMERA_OPENED,
    CAMERA_CLOSED,
    SSL_NOT_TRUSTED,
    KIOSK_ON,
    KIOSK_OFF,
    AUTHENTICATED,
    /// <summary>The connection to the tablet is open.</summary>
    Connected,
    Login = AUTHENTICATED,
  }
}
