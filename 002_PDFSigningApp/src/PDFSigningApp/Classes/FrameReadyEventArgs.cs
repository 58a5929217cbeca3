/*
 * Event argument types: one carries a frame as raw bytes, a GDI+ Bitmap and a WPF BitmapImage, the
 * other an error message with a numeric code.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Media.Imaging;

namespace PDFSigningApp.Classes
{
    [ComVisible(false)]
    class FrameReadyEventArgs : EventArgs
    {
        public byte[] FrameBuffer { get; set; }
        public Bitmap Bitmap { get; set; }
        public BitmapImage BitmapImage { get; set; }
    }

    [ComVisible(false)]
    sealed class ErrorEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int ErrorCode { get; set; }
    }
}
