/*
 * Property bag for a placeholder's name, page, size, required flag and two corner coordinates; the
 * numbers default to zero.
 */
namespace PDFSigningApp.Classes.PdfScan
{
  internal class PlaceHolderData
  {
    public bool IsRequired { get; set; }
    public int Width { get; set; } = 0;
    public int Height { get; set; } = 0;
    public string Name { get; set; }
    public int Page { get; set; } = 0;
    public double X1 { get; set; } = 0;
    public double Y1 { get; set; } = 0;
    public double X2 { get; set; } = 0;
    public double Y2 { get; set; } = 0;
  }
}
