/*
 * Control state; NO_DOC is 0, so it is the default.
 */
using System.Runtime.InteropServices;

namespace PDFSigningApp.Primitives {
  [ComVisible(false)]
  public enum ControlStatus {
    NO_DOC,
    LOADING_DOC,
    IDLE,
  }
}
