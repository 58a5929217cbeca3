/*
 * Contract for the PDF work done on byte arrays: rendering pages to images, reading and embedding
 * signature, text, checkbox and comment fields, filling values, applying signature graphics and
 * stamps, signing with an X509 certificate, placeholder search, and page and format conversion.
 * Most members take the PDF as a byte[] and hand back a new byte[] or an out array, so the
 * interface itself carries no notion of a currently loaded document, unlike IPdfServices. Scan and
 * signing progress are reported through the three events, and library lifetime through
 * IsPdfLibraryLoaded and FreeLibrary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Media.Imaging;
using PDFSigningApp.Classes.InputStructures;
using PDFSigningApp.Primitives;

namespace PDFSigningApp.Classes.PdfScan
{
	interface IPdf2Img
	{
		event Action<BitmapImage, int, int> ImageScanned;
		event Action<int, int> ScanProgress;
		event Action<int, int, string> SignatureProgress;
		bool IsPdfLibraryLoaded();
		string GetTempFile(string extension);
		void SetSignatureBackground(Bitmap image);
		void SetSignature2Background(Dictionary<string, Bitmap> images);
		void SetSigningCertificate(Dictionary<string, X509Certificate2> signingCertificateMap);
		BitmapImage ImageFromByteArray(byte[] img);
		/// <summary>
		/// The shorter overload omits scanDPI; its wpf default of true, like every optional value
		/// in this interface, is filled in at the call site from this declaration, not from
		/// whatever an implementation declares.
		/// </summary>
		ScanResult CreateImages(byte[] pdf, ScanResult scanResult, bool raiseEvent, int scanDPI, bool wpf);
		ScanResult CreateImages(byte[] pdf, ScanResult scanResult, bool raiseEvent, bool wpf = true);
		bool RotatePage(string file, int page, bool clockwise);
		byte[] EmbedSignatureFields(byte[] pdfbytes, List<SignaturePosition> sigPositions, int origin);
		byte[] EmbedTextFields(byte[] pdfbytes, List<TextFieldPosition> textFieldPositions, int origin);
        System.IO.Stream String2BitmapStream(int width, int height, CommentData commentData);
        /// <summary>
        /// These bool-plus-out methods report success in the return value; C# requires every
        /// implementation to assign the out array even when it returns false.
        /// </summary>
        bool SetNamedComments(byte[] pdfbytes, List<CommentPosition> comment2image, out byte[] signedBytes);
        List<string> GetSignatureFieldNames(byte[] pdf, bool unsigned);
		List<string> GetTextFieldNames(byte[] pdf);
		List<SignaturePosition> GetSignatureFields(FileRef2Path fileTuple, ScanResult scanResult);
        List<CheckBoxGroup> GetCheckBoxFields(FileRef2Path fileTuple, ScanResult scanResult);
        List<TextFieldPosition> GetTextFields(FileRef2Path fileTuple, ScanResult scanResult);
		List<CommentPosition> GetComments(FileRef2Path fileTuple, ScanResult scanResult);
        byte[] AddImagesToPDF(byte[] pdfBytes, List<byte[]> images);
		/// <summary>
		/// Takes an array of field names plus a biometric string, unlike IController.SignPDF, which
		/// takes one name and no biometric argument.
		/// </summary>
		byte[] SignPDF(byte[] pdf, byte[] img, ImageFormat imageFormat, double pdfX, double pdfY, double pdfW, double pdfH, int page, string[] fieldNames, bool isNewField, X509Certificate2 signingCertificate,
   			DigestAlgorithm digestAlgorithm, string biometric, int certificationLevel = 0, bool includeDescription = false);
		bool SignatureFieldsSetGraphics(byte[] pdfBytes, int pageOffset, int pageCount, List<SignaturePosition> sigPositions, out byte[] signedBytes);
		bool SetFieldValues(byte[] pdfBytes, int pageOffset, List<TextFieldPosition> textPositions, List<CheckBoxGroup> checkBoxGroups, out byte[] filledPdfBytes);
		bool SetAnnotationStamps(byte[] pdfBytes, int pageOffset, int pageCount, Dictionary<FieldPositionBase, System.Windows.Controls.Image> stampAnnotations, out byte[] resultPdf);
		List<PlaceHolderData> GetPlaceHolderPositions(PlaceHolderSearchInput searchInput);
		/// <summary>
		/// All four optional arguments default to null; the callback, when given, maps one list of
		/// FieldPositionBase to another.
		/// </summary>
		byte[] SetPDFFieldsFromPlaceholders(byte[] pdfbytes, string[] customKeywords = null, string[] customPrefixes = null, string[] customSuffixes = null, Func<List<FieldPositionBase>, List<FieldPositionBase>> newPositionsCallback = null);
        byte[] ConvertPdf2Tiff(byte[] pdf);
        byte[] ConvertImage2Pdf(byte[] image);
        byte[] RotatePDF(byte[] pdf, int angle);
        byte[] RemovePages(byte[] pdf, int startPage, int pageCount);
        bool GetTextFieldValues(byte[] pdf, List<string> fields, out string[] values);
        bool SetTextFieldValues(byte[] pdf, string[] fields, string[] values, out byte[] resPdf);
        List<Tuple<byte[], ImageFormat, string>> ExtractSignatureImages(byte[] pdf);
		List<FieldPositionBase> GetTextPosition(byte[] pdf, string search);
        byte[] AddImage2PDF(byte[] pdf, byte[] image, int page, double left, double top, double width, double height);
        byte[] AddText2PDF(byte[] pdf, string text, int page, double left, double top, double width, int alignment, double size);
        bool PrintDocument(byte[] pdf, string printerName);
        byte[] SetSignatureFieldAtPosition(byte[] pdfbytes, int page, double left, double top, double width, double height, string fieldName, bool required);
        void FreeLibrary();
	}
}
