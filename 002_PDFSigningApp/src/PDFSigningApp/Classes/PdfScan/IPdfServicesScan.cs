namespace PDFSigningApp.Classes.PdfScan
{
	/// <summary>
	/// The load, count, render and remove subset of IPdfServices, with identical signatures.
	/// </summary>
	interface IPdfServicesScan
	{
		bool LoadPdf(byte[] pdf);
		int PageCount();
		byte[] RenderPage(int page, int scanDPI);
		bool RemoveDocument();
    }
}
