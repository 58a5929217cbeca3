/*
 * Keeps the delimiter, quote, carriage return and line feed in one per-instance array; Delimiter
 * and Quote read and overwrite its first two slots in place, which derived classes see through
 * SpecialChars.
 */
namespace PDFSigningApp.Classes
{
    abstract class CsvFileCommon
    {
        const int DelimiterIndex = 0;
        const int QuoteIndex = 1;
        readonly char[] specialChars = new[] { ',', '\"', '\r', '\n' };
        protected char[] SpecialChars => specialChars;
        public char Delimiter
        {
            get { return SpecialChars[DelimiterIndex]; }
            set { SpecialChars[DelimiterIndex] = value; }
        }
        public char Quote
        {
            get { return SpecialChars[QuoteIndex]; }
            set { SpecialChars[QuoteIndex] = value; }
        }
    }
}
