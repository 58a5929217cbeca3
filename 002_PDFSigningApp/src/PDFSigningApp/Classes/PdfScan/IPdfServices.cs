/*
 * PDF service built around one held document: LoadPdf takes the bytes, and most other members take
 * no document argument, so they depend on document state the implementation keeps after LoadPdf,
 * with Pdf() returning bytes and RemoveDocument ending that state. RotatePDF, Image2Pdf and
 * ResizePdfToA4 take their own byte arrays instead, and RotatePage takes a file path. Field
 * details come back as Debenu data arrays.
 */
using System;

namespace PDFSigningApp.Classes.PdfScan
{
	interface IPdfServices
	{
		bool IsPdfLibraryLoaded();
		bool LoadPdf(byte[] pdf);
		int PageCount();
		byte[] RenderPage(int page, int scanDPI);
		bool RemoveDocument();
		bool RotatePage(string file, int page, bool clockwise);
		byte[] RotatePDF(byte[] pdf, int angle);
		int DeletePages(int startPage, int pageCount);
		bool AddNewField(int page, int origin, string name, double left, double top, double width, double height, bool isRelative, bool isRequired, int fieldType, int textSize, String caption = "", String description = "");

		string[] GetSignatureFieldNames(bool unsigned);
		string[] GetTextFieldNames();
		byte[] Pdf();
		bool PrintDocument(string printerName);
		bool AddText(int page, string text, double size, int alignment, double left, double top, double width);
		double PageWidth(int page);
		double PageHeight(int page);
		string GetPageText(int page, int origin);
		DebenuFormFieldData[] GetSignatureFieldData();
		DebenuFormFieldData[] GetTextFieldData();
		DebenuCheckBoxGroup[] GetCheckboxFieldData();
		bool DoesFieldExist(DebenuFormFieldData fieldData);
		byte[] Pdf2Tiff();
        byte[] Image2Pdf(byte[] image);
		DebenuImageData[] GetSignatureImages();
		byte[] ResizePdfToA4(byte[] doc);
		void FreeLibrary();
    }
}
