/*
 * Input for the placeholder search: the PDF bytes, search prefixes, suffixes, a pattern and group
 * numbers. GetPlaceHolderPositions reads only Pdf and Origin, which defaults to bottom-left.
 */
using PDFSigningApp.Classes.PdfScan;
using System.Collections.Generic;

namespace PDFSigningApp.Classes.PdfScan
{
  internal class PlaceHolderSearchInput
  {
    public byte[] Pdf { get; set; }
    public IList<string> SearchPrefixes { get; set; }
    public IList<string> SearchSuffixes { get; set; }
    public string Pattern { get; set; }
    public int IsRequiredGroup { get; set; }
    public int WidthGroup { get; set; }
    public int HeightGroup { get; set; }
    public int NameGroup { get; set; }
    public DebenuOriginTypes Origin { get; set; } = DebenuOriginTypes.ORIGIN_BOTTOM_LEFT;
  }
}
