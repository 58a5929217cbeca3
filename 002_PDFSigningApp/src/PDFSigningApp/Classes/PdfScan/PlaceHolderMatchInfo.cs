/*
 * One text row found on a page: its page number, edge coordinates, page size and visual-order
 * text. SwapLeftRight exchanges the two horizontal edges.
 */
namespace PDFSigningApp.Classes.PdfScan
{
  internal class PlaceHolderMatchInfo
  {
    public int Page { get; set; }
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public string Text { get; set; }

    public void SwapLeftRight()
    {
      var left = Left;
      Left = Right;
      Right = left;
    }
  }
}
