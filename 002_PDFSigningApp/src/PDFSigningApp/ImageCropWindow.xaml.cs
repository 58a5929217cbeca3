/*
 * A modal crop dialog. Pressing the left button on the canvas starts a selection rectangle at the
 * pointer, and moving with the button held stretches it toward the pointer in any direction. OK
 * then cuts that rectangle out of the source bitmap into Cropped and closes with DialogResult
 * true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace PDFSigningApp
{
    /// <summary>
    /// Shows an image; the user drags a rectangle over it, and OK gives that part (the whole image
    /// when nothing is marked).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class ImageCropWindow : Window
    {
        private readonly BitmapSource source;
        private Point start;

        public BitmapSource Cropped { get; private set; }

        public ImageCropWindow(BitmapSource source)
        {
            InitializeComponent();
            this.source = source;
            image.Source = source;
            // Canvas and image are sized in source pixels, so canvas coordinates map one to one
            // onto the bitmap. For example, a drag from (10,20) to (110,70) on a 1200×800 bitmap
            // crops Int32Rect(10,20,100,50).
            canvas.Width = image.Width = source.PixelWidth;
            canvas.Height = image.Height = source.PixelHeight;
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            start = e.GetPosition(canvas);
            selection.Visibility = Visibility.Visible;
            Canvas.SetLeft(selection, start.X);
            Canvas.SetTop(selection, start.Y);
            selection.Width = selection.Height = 0;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            var point = e.GetPosition(canvas);
            Canvas.SetLeft(selection, Math.Min(start.X, point.X));
            Canvas.SetTop(selection, Math.Min(start.Y, point.Y));
            selection.Width = Math.Abs(point.X - start.X);
            selection.Height = Math.Abs(point.Y - start.Y);
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            var area = new Int32Rect((int)Canvas.GetLeft(selection), (int)Canvas.GetTop(selection), (int)selection.Width, (int)selection.Height);
            // A plain click leaves a width or height of 0 after truncation to int, so the whole
            // source is returned instead of an empty crop.
            Cropped = selection.Visibility == Visibility.Visible && area.Width > 0 && area.Height > 0 ? new CroppedBitmap(source, area) : source;
            DialogResult = true;
        }
    }
}
