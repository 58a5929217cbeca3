/*
 * Placeholder search returning PlaceHolderMatchInfo, unlike the PlaceHolderData list IPdf2Img
 * returns for the same input type.
 */
using System.Collections.Generic;
using PDFSigningApp.Primitives;

namespace PDFSigningApp.Classes.PdfScan {
    interface IPdfServicesSearch {
        List<PlaceHolderMatchInfo> GetPlaceHolderPositions(PlaceHolderSearchInput searchInput);
    }
}
