/*
 * Field kinds; SIGNATURE is 0 and therefore the default value.
 */
using System.Runtime.InteropServices;

namespace PDFSigningApp.Primitives {
  [ComVisible(false)]
  public enum FieldType {
    SIGNATURE,
    TEXT,
    CHECKBOX,
  }
}
