using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace PDFSigningApp.Classes
{
  /// <summary>
  /// A signature field with the signature it holds: the image, the pen data and the button's
  /// content before signing.
  /// </summary>
  [ComVisible(false)]
  public class SignaturePosition : FieldPositionBase
  {
    public BitmapSource BitmapImageSource { get; set; }
    public string BioData { get; set; }
    public object InitialContent { get; set; }
  }

  /// <summary>
  /// A text field with its value; EventLock marks a change made by code, not by the user.
  /// </summary>
  [ComVisible(false)]
  public class TextFieldPosition : FieldPositionBase
  {
    public string Text { get; set; }
    public bool EventLock { get; set; }
  }
}
