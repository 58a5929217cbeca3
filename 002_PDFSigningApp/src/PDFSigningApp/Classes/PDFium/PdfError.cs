/*
 * Result codes for PDF operations; Success is 0, so default(PdfError) reads as Success.
 */
namespace PDFSigningApp.Classes.PDFium
{
    public enum PdfError
    {
        Success,
        Unknown,
        CannotOpenFile,
        InvalidFormat,
        PasswordProtected,
        UnsupportedSecurityScheme,
        PageNotFound,
    }
}
