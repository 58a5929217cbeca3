/*
 * Cursor name indexes with explicit consecutive values 200 to 202.
 */
namespace WintabDN
{
    internal enum EWTICursorNameIndex
    {
        CSR_NAME_PUCK = 200,
        CSR_NAME_PRESSURE_STYLUS = 201,
        CSR_NAME_ERASER = 202
    }
}
