/*
 * Holds the results of a scan: a page count, page images as both BitmapImage and Bitmap lists, and
 * a map from strings to offsets. All collections start empty, and ComVisible(false) hides the
 * class from COM.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace PDFSigningApp.Classes.PdfScan
{
  [ComVisible(false)]
  public class ScanResult
  {
    public int NPages { get; set; } = 0;
    public List<BitmapImage> ScannedImages { get; set; } = new List<BitmapImage>();
    public List<Bitmap> ScannedBitmaps { get; set; } = new List<Bitmap>();
    public Dictionary<string, int> FileRefOffsets { get; set; } = new Dictionary<string, int>();
  }
}
