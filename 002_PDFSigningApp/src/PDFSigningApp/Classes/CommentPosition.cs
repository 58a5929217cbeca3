/*
 * Adds a text and an image stream to the shared field position.
 */
using System.Runtime.InteropServices;

namespace PDFSigningApp.Classes
{
    [ComVisible(false)]
    class CommentPosition : FieldPositionBase
    {
        public string Text { get; set; }
        public System.IO.Stream Image { get; set; }
    }
}
