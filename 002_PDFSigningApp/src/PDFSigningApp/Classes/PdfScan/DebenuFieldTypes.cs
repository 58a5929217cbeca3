/*
 * Field kind codes with gapped explicit values 1, 3, 6 and 7.
 */
namespace PDFSigningApp.Classes.PdfScan
{
    enum DebenuFieldTypes { FIELD_TYPE_TEXT=1, FIELD_TYPE_CHECKBOX=3, FIELD_TYPE_SIG=6, FIELD_TYPE_PARENT=7 };
}
