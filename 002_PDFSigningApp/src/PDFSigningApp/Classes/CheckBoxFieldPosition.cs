/*
 * Extends the shared field position with a checkbox's checked state, an event lock flag and a
 * subname.
 */
using System.Runtime.InteropServices;

namespace PDFSigningApp.Classes
{
    [ComVisible(false)]
    public class CheckBoxFieldPosition : FieldPositionBase
    {
        public bool IsChecked { get; set; }
        public bool EventLock { get; set; }
        public string Subname { get; set; }
    }
}
